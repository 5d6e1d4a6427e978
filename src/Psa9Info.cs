using ForeignMigratorCore;
using psadumpagent;

namespace CyteVo
{
    /// <summary>
    /// Agent that the migrator creates to read the panel through its dump agent's environment
    /// </summary>
    public class Psa9Info : PsaInfo<DumpEnv>
    {
        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="parameters">Migrator parameters</param>
        public Psa9Info(MigrationParameters parameters) : base(parameters)
        {
        }
    }
}
