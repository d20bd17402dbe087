/*
 * Converts between a RootObject, whose sections each carry their payload as a JSON string, and a
 * typed JsonStructure. Deserialize finds four sections by id and parses each one's content into
 * its own part of the result. Serialize builds the same four sections, has ConstructJsonStructure
 * fill them, and then serializes the whole root. Because of that last step, each section's JSON
 * ends up as an escaped string inside the outer JSON. The parent-to-children map is read and
 * written by hand as an array of {parent_occ, children} objects, and every error is logged and
 * rethrown.
 */
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using SolManConnector.SapSolManService.Model.SymbioExportStructure.Graphic;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Serilog;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace SolManConnector.SapSolManService.SapSerialization
{
    public class SapSerializer : ISapSerializer
    {
        public JsonStructure Deserialize(RootObject jsonRootStructure)
        {
            Log.Verbose("{method}: Started deserializing SolMan Data.", "Deserialize");

            try
            {
                //Construct Object
                JsonStructure jsonObject = new JsonStructure();

                //Deserializing to real objects
                var elementNames = jsonRootStructure.Sections.FirstOrDefault(x => x.SectionId.Equals("ELEMENT-NAMES"))?.SectionContent;
                // Each lookup takes the first section whose SectionId matches exactly and
                // case-sensitively, so "Graphic" must arrive spelled as written. A missing section
                // leaves its content null, and the DeserializeObject call for it below then
                // throws.
                var nodes = jsonRootStructure.Sections.FirstOrDefault(x => x.SectionId.Equals("NODES"))?.SectionContent;
                var nodeStructures = jsonRootStructure.Sections.FirstOrDefault(x => x.SectionId.Equals("NODES-STRUCTURE"))?.SectionContent;
                var graphic = jsonRootStructure.Sections.FirstOrDefault(x => x.SectionId.Equals("Graphic"))?.SectionContent;

                //ELEMENT NAMES
                jsonObject.ElementNameHolder = JsonConvert.DeserializeObject<ElementNameHolder>(elementNames);

                //NODES
                jsonObject.SectionNodes = JsonConvert.DeserializeObject<HashSet<SectionNode>>(nodes);
                

                //NODES STRUCTURE
                var nodeChildParentRelationsJson = (JArray)JsonConvert.DeserializeObject<dynamic>(nodeStructures);
                // The cast to JArray above fails unless the section's top level is an array.
                var nodeChildParentRelationsObject = nodeChildParentRelationsJson.ToArray();
                // ToDictionary throws on a repeated parent_occ value. For example,
                // [{"parent_occ":"A","children":["B","B","C"]}] becomes {"A": {"B","C"}}, because
                // the HashSet drops the repeated child.
                jsonObject.SectionStructures = nodeChildParentRelationsObject.ToDictionary(
                    jo => (string)jo["parent_occ"],
                    jo => ((JArray)jo["children"]).ToObject<HashSet<string>>()
                );

                //GRAPHICS
                jsonObject.Graphic = JsonConvert.DeserializeObject<Model.SymbioExportStructure.Graphic.Graphic>(graphic);

                Log.Verbose("{method}: Finished deserializing SolMan Data.", "Deserialize");
                return jsonObject;
            }
            catch (Exception e)
            {
                // Only the message is logged. The bare throw that follows keeps the original
                // exception and its stack trace for the caller.
                Log.Error("{method}: Error deserializing json structure from SolMan! {msg}", "Deserialize", e.Message);
                throw;
            }

        }

        public string Serialize(JsonStructure jsonObject)
        {
            Log.Verbose("{method}: Started serializing SolMan Data.", "Serialize");

            try
            {
                //Construct Object
                //ROOT
                var rootObject = new RootObject("0.1");
                
                //SECTIONS
                string version = "1.0";

                // The element-names section gets an empty version, while the other three sections
                // share "1.0" and the root itself carries "0.1".
                Section sectionElementNames = new Section("ELEMENT-NAMES", string.Empty);
                Section sectionGraphics  = new Section("Graphic", version);
                Section sectionNodes = new Section("NODES", version);
                Section sectionNodeStructures  = new Section("NODES-STRUCTURE", version);

                // This call fills the four sections passed in and attaches them to rootObject, so
                // the serialization below sees the finished sections.
                ConstructJsonStructure(rootObject, sectionElementNames, sectionGraphics, sectionNodes, sectionNodeStructures, jsonObject);

                Log.Verbose("{method}: Finished serializing SolMan Data.", "Serialize");
                return JsonConvert.SerializeObject(rootObject);
            }
            catch (Exception e)
            {
                Log.Error("{method}: Error serializing json structure for SolMan! {msg}", "Serialize", e.Message);
                throw;
            }
        }

        /// <summary>
        /// Mutates the sections it is given and replaces any existing rootObject.Sections with a
        /// new list. The list order (names, graphic, nodes, structure) does not matter to
        /// Deserialize, which finds sections by id.
        /// </summary>
        internal RootObject ConstructJsonStructure(RootObject rootObject, 
                                                Section sectionElementNames, 
                                                Section sectionGraphics, 
                                                Section sectionNodes, 
                                                Section sectionNodeStructures,
                                                JsonStructure jsonStructure)
        {
            //ELEMENTS SECTION
            var elementNameJson = JsonConvert.SerializeObject(jsonStructure.ElementNameHolder);

            //NODES SECTION
            var sectionNodesJson = JsonConvert.SerializeObject(jsonStructure.SectionNodes);

            //NODES STRUCTURE SECTION
            var jsonStructureSection = SerializeSectionStructure(jsonStructure.SectionStructures);

            //GRAPHIC SECTION
            var jsonGraphics = JsonConvert.SerializeObject(jsonStructure.Graphic);

            // set to Sections
            sectionElementNames.SectionContent = elementNameJson;
            sectionNodes.SectionContent = sectionNodesJson;
            sectionNodeStructures.SectionContent = jsonStructureSection;
            sectionGraphics.SectionContent = jsonGraphics;

            // A fresh list is needed so that sections from an earlier use of rootObject are not
            // kept.
            rootObject.Sections = new List<Section>();
            rootObject.Sections.Add(sectionElementNames);
            rootObject.Sections.Add(sectionGraphics);
            rootObject.Sections.Add(sectionNodes);
            rootObject.Sections.Add(sectionNodeStructures);

            return rootObject;
        }

        /// <summary>
        /// Writes the shape that Deserialize reads back. For example, {"A": {"B","C"}} becomes
        /// [{"parent_occ":"A","children":["B","C"]}], an empty map becomes [], and child order
        /// follows the HashSet's enumeration.
        /// </summary>
        private string SerializeSectionStructure (Dictionary<string, HashSet<string>> sectionStructure)
        {
            StringBuilder sb = new StringBuilder();
            using (StringWriter sw = new StringWriter(sb))
            using (JsonWriter writer = new JsonTextWriter(sw))
            {
                writer.WriteStartArray();
                foreach (var dictItem in sectionStructure)
                {
                    writer.WriteStartObject();
                    writer.WritePropertyName("parent_occ");
                    writer.WriteValue(dictItem.Key);
                    writer.WritePropertyName("children");
                    writer.WriteStartArray();
                    foreach (var child in dictItem.Value)
                    {
                        writer.WriteValue(child);
                    }

                    // WriteEnd closes the innermost open container, which here is the children
                    // array and not the object.
                    writer.WriteEnd();
                    writer.WriteEndObject();
                }

                // This closes the outer array that was opened before the loop.
                writer.WriteEnd();
            }

            // The builder is read only after both writers are disposed, so all buffered output has
            // been flushed into it.
            return sb.ToString();
        }
    }
}
