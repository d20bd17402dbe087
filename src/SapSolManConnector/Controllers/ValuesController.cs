/*
 * Exposes HTTP endpoints that pass lookups to the injected facade. Two POST routes read a JSON
 * event from the request body, take its first element and return the facade's solutions or
 * branches for it. A GET route returns the facade's version string. The POST routes log any
 * failure and reply with an empty JSON string instead of throwing. A further GET route only writes
 * log lines and returns fixed values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using SolManConnector.SapSolManBL.Facade;
using Symbio.Service.Core.Events;
using Symbio.Service.Core.Serialization;

// For more information on enabling Web API for empty projects, visit https://go.microsoft.com/fwlink/?LinkID=397860

namespace SapSolManConnector.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class ValuesController : ControllerBase
    {
        private readonly ISapBLFacade _facade;

        public ValuesController(ISapBLFacade facade)
        {
            _facade = facade;
        }

        // GET api/values
        [HttpGet]
        public ActionResult<IEnumerable<string>> Get()
        {
            // Verbose lines reach the sinks only when the Serilog minimum level allows them, so
            // these three calls show which levels are enabled.
            Log.Information("Information log working");
            Log.Verbose("Verbose log working");
            Log.Warning("Warning log working");

            return new[] { "value1", "value2" };
        }

        /// <summary>
        /// Method is used to query the available SolMan solutions on SolMan dropdowns
        /// </summary>
        [HttpPost("/solutions")]
        public JsonResult GetAllSolutions()
        {
            // The leading slash in the route template keeps it from being joined to
            // api/[controller], so this answers at /solutions. The body is read whole as UTF-8 and
            // parsed. An event of another type fails the cast and lands in the catch.
            try
            {
                string data;
                using (var stream = new StreamReader(this.Request.Body, System.Text.Encoding.UTF8))
                {
                    data = stream.ReadToEndAsync().Result;
                }
                var cloudEvent = (ElementEvent)EventDeserializer.FromJson(data);

                // Only the first element is passed on. An empty element list makes First throw. A
                // missing Data or Elements gives null, which goes to the facade unchanged.
                var eventData = cloudEvent?.Data?.Elements?.First();
                var solutionList = _facade.GetAllSolutions(null, eventData);

                return new JsonResult(solutionList);
            }
            catch (Exception e)
            {
                Log.Error("{method}: Error getting SolMan solutions! {msg}", "GetAllSolutions", e.Message);
                // The reply is a JSON empty string with the default 200 status, so callers can
                // tell a failure only by the empty value.
                return new JsonResult(String.Empty);
            }
        }

        /// <summary>
        /// Same flow as GetAllSolutions, answering at /branches.
        /// </summary>
        [HttpPost("/branches")]
        public JsonResult GetBranchesForSolution()
        {
            try
            {
                string data;
                using (var stream = new StreamReader(this.Request.Body, System.Text.Encoding.UTF8))
                {
                    data = stream.ReadToEndAsync().Result;
                }
                var cloudEvent = (ElementEvent)EventDeserializer.FromJson(data);

                var eventData = cloudEvent?.Data?.Elements?.First();
                var branchesList = _facade.GetBranchesForSolution(null, eventData);

                return new JsonResult(branchesList);
            }
            catch (Exception e)
            {
                Log.Error("{method}: Error getting branches for the solution! {msg}", "GetBranchesForSolution", e.Message);
                return new JsonResult(String.Empty);
            }
        }

        [HttpGet("/version")]
        public ActionResult<string> GetVersion()
        {
            try
            {
                return _facade.GetVersion();
            }
            catch (Exception e)
            {
                var msg = "Error getting service version! " + e.Message;
                Log.Error(msg);
                // On failure the error text itself is returned as the string value, in place of a
                // version.
                return new ActionResult<string>(msg);
            }
        }
    }
}
