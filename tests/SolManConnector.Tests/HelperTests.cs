/*
 * Unit tests of two helpers run without the service. GetSolManIds must give the same input the
 * same 22-character alphanumeric id, give a different input another id, and build a longer id by
 * repeating its start. RegisterAllTypes must register only the implementations of an interface
 * that can be created.
 */
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using SolManConnector.SapSolManService.HelperServices;
using Xunit;

namespace SolManConnector.Tests
{
    public class HelperTests
    {
        [Fact]
        public void IdentityManager_SameInputSameId_OtherInputOtherId()
        {
            var id = IdentityManager.GetSolManIds("4711", "ProcessStep");

            Assert.Equal(22, id.Length);
            Assert.Matches("^[A-Za-z0-9]+$", id);
            Assert.Equal(id, IdentityManager.GetSolManIds("4711", "ProcessStep"));
            Assert.NotEqual(id, IdentityManager.GetSolManIds("4712", "ProcessStep"));
            // With length 30 the id is the 22-character id followed by its first 8 characters: 22
            // + 8 = 30.
            Assert.Equal(id + id.Substring(0, 8), IdentityManager.GetSolManIds("4711", "ProcessStep", 30));
        }

        /// <summary>
        /// ShapeBase is abstract and Circle is its only subclass, so the single IShape resolved
        /// below must be a Circle.
        /// </summary>
        public interface IShape { }
        public abstract class ShapeBase : IShape { }
        public class Circle : ShapeBase { }

        [Fact]
        public void RegisterAllTypes_RegistersTheClassesThatCanBeCreated()
        {
            var services = new Microsoft.Extensions.DependencyInjection.ServiceCollection();

            services.RegisterAllTypes<IShape>(new[] { typeof(HelperTests).Assembly });

            Assert.IsType<Circle>(services.BuildServiceProvider().GetServices<IShape>().Single());
        }
    }
}
