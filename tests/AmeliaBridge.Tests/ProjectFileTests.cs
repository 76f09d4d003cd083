using System.Collections.Generic;
using System.Linq;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Mike1D.Mike1DDataAccess;
using Xunit;

namespace LANNOLOR.Mike1D.AmeliaBridge.Tests
{
    public class ProjectFileTests
    {
        /// <summary>
        /// A project file beside the database names it and the natural-channel file (both relative);
        /// opened as the engine opens a project file, it gives what the database gives by itself,
        /// whether the natural-channel file is there (handed to its reader) or missing (skipped).
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ProjectFileOpensToTheNetworkOfItsDatabase(bool channelFileExists)
        {
            using (TestDatabase db = OpenTests.Network(OpenTests.HDModel()))
            {
                if (channelFileExists)
                {
                    db.WriteFile("channels.xns11", "binary");
                }
                string project = db.WriteFile("model.prj", "[PROJECT]\n   Database = 'model.sqlite'\n   NaturalChannelFile = 'channels.xns11'\nEndSect  // PROJECT\n");
                Mike1DData expected = db.Open();
                Assert.Empty(db.Errors);

                var connection = new Connection { BridgeName = "project", FilePath = new FilePath(project) };
                Mike1DData data = new AmeliaBridge().Open(connection, new Diagnostics("test"));

                Assert.Equal(Summary(expected), Summary(data));
            }
        }

        private static IEnumerable<string> Summary(Mike1DData data)
        {
            return data.Network.Nodes.Select(n => n.Id)
                .Concat(data.Network.Reaches.Select(r => r.LocationSpan.ID + " " + r.StartConnection.NodeId + " " + r.EndConnection.NodeId))
                .Concat(data.CrossSections.Select(x => x.BaseCrossSection.GetType().Name + " " + data.CrossSections.GetGlobalReachId(x)))
                .ToList();
        }
    }
}
