using System.IO;
using ForeignMigratorCore;
using PsaFactory;
using Xunit;

namespace CyteVo.Tests
{
    /// <summary>
    /// Loads the schema and the tests' panel into the panel database once; the tests that share it
    /// run one at a time.
    /// </summary>
    public class PanelFixture
    {
        public PanelFixture()
        {
            MigratorConfig.DumpTempDir = Path.GetTempPath();
            foreach (string script in new string[] { "psa.sql", "panel.sql" })
            {
                Psafactory.psa.db.query(File.ReadAllText(script)).Dispose();
            }
        }
    }

    [CollectionDefinition("panel")]
    public class PanelCollection : ICollectionFixture<PanelFixture>
    {
    }
}
