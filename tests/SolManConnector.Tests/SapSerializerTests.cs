/*
 * Checks that SapSerializer round-trips a branch document. A RootObject with the sections
 * ELEMENT-NAMES, NODES, NODES-STRUCTURE and Graphic is deserialized into a structure, serialized
 * back to JSON, read into a RootObject with Json.NET and deserialized once more. The second
 * structure must still hold all three nodes and the PROC1 description, the parent-to-children map,
 * the element name, and the DIA1 diagram, whose entity name T1 is looked up in the texts list.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using SolManConnector.SapSolManService.Model.SymbioExportStructure;
using SolManConnector.SapSolManService.SapSerialization;
using Xunit;

namespace SolManConnector.Tests
{
    public class SapSerializerTests
    {
        [Fact]
        public void BranchContent_ReadAndWrittenBack_KeepsNodesStructureNamesAndGraphic()
        {
            var document = new RootObject("0.1")
            {
                Sections = new List<Section>
                {
                    new Section("ELEMENT-NAMES", "") { SectionContent = "{\"D\":[{\"occ_id\":\"PROC1\",\"lang\":\"E\",\"name\":\"Order to cash\"}]}" },
                    new Section("NODES", "1.0") { SectionContent = "[{\"occ_id\":\"PROC1\",\"obj_type\":\"PROC\",\"attributes\":[{\"attr_type\":\"DESCRIPTION\",\"lang\":\"E\",\"values\":[\"Order to cash\"]}]},{\"occ_id\":\"DGRP1\",\"obj_type\":\"DIAGRAMGRP\"},{\"occ_id\":\"DIA1\",\"obj_type\":\"PROCDIA\"}]" },
                    new Section("NODES-STRUCTURE", "1.0") { SectionContent = "[{\"parent_occ\":\"PROC1\",\"children\":[\"DGRP1\"]},{\"parent_occ\":\"DGRP1\",\"children\":[\"DIA1\"]}]" },
                    new Section("Graphic", "1.0") { SectionContent = "{\"graphic\":{\"diagrams\":[{\"attributes\":{\"id\":\"DIA1\",\"subtype\":\"ROLE\"},\"entities\":[{\"id\":\"E1\",\"gid\":\"G1\",\"type\":\"EVENT\",\"name\":\"T1\",\"layout\":{\"concept\":\"StartEvent\"}}],\"links\":[],\"texts\":[{\"id\":\"T1\",\"text\":\"Start\"}],\"collections\":[]}],\"roles\":[]}}" }
                }
            };
            var serializer = new SapSerializer();

            var structure = serializer.Deserialize(document);
            // Serialize gives JSON text that Json.NET reads back into a RootObject, so every part
            // checked below has passed through both directions.
            var again = serializer.Deserialize(JsonConvert.DeserializeObject<RootObject>(serializer.Serialize(structure)));

            // Node ids are sorted before comparing, so the order of SectionNodes does not matter.
            Assert.Equal(new[] { "DGRP1", "DIA1", "PROC1" }, again.SectionNodes.Select(x => x.SectionNodeId).OrderBy(x => x));
            Assert.Equal("Order to cash", again.SectionNodes.Single(x => x.SectionNodeId == "PROC1").GetAttributeValue("DESCRIPTION"));
            // NODES-STRUCTURE becomes a map from parent id to child ids: PROC1 to DGRP1 and DGRP1
            // to DIA1.
            Assert.Equal(new[] { "DGRP1" }, again.SectionStructures["PROC1"]);
            Assert.Equal(new[] { "DIA1" }, again.SectionStructures["DGRP1"]);
            Assert.Equal("Order to cash", again.ElementNameHolder.ElementNames.Single(x => x.ID == "PROC1").Name);
            var diagram = again.Graphic.GraphicNode.DiagramsDictionary["DIA1"];
            Assert.Equal("StartEvent", diagram.Entities.Single().Layout.Concept);
            // The entity's Name is a text id, not the text: T1 maps to "Start" in the texts
            // section.
            Assert.Equal("Start", diagram.Texts.Single(x => x.Id == diagram.Entities.Single().Name).Text);
        }
    }
}
