/*
 * Loads every m_Configuration row from a data source into a dictionary keyed by MUID, then answers
 * typed lookups. Each lookup returns the caller's default when the MUID is absent or the matching
 * value column is empty. ReadAll must run before any getter, or every getter returns its default.
 */
using System.Collections.Generic;

using LANNOLOR.Amelia.DataModule.Services.DataSource;
using LANNOLOR.Amelia.DataModule.Services.DataSource.DataTypes;

namespace LANNOLOR.Mike1D.AmeliaBridge
{
    internal class ConfigurationItems
    {
        private readonly Dictionary<string, m_Configuration> _configurationItemDictionary = new Dictionary<string, m_Configuration>();

        public void ReadAll(BaseDataSource dataSource)
        {
            IEnumerable<m_Configuration> rows = dataSource.GetAllRows<m_Configuration>();
            foreach (m_Configuration configuration in rows)
            {
                // Add throws on a duplicate MUID, so a repeated key in the rows, or a second
                // ReadAll on the same instance, fails partway through loading.
                _configurationItemDictionary.Add(configuration.MUID, configuration);
            }
        }

        public double GetDouble(string MUID, double defaultValue)
        {
            m_Configuration configuration;
            // When the MUID is missing, TryGetValue leaves configuration null, so the null check
            // below also covers absent keys.
            _configurationItemDictionary.TryGetValue(MUID, out configuration);
            if (configuration != null && configuration.ValueDouble.HasValue)
            {
                return configuration.ValueDouble.Value;
            }
            return defaultValue;
        }

        public int GetInteger(string MUID, int defaultValue)
        {
            m_Configuration configuration;
            _configurationItemDictionary.TryGetValue(MUID, out configuration);
            if (configuration != null && configuration.ValueInt.HasValue)
            {
                return configuration.ValueInt.Value;
            }
            return defaultValue;
        }

        public string GetString(string MUID, string defaultValue)
        {
            m_Configuration configuration;
            _configurationItemDictionary.TryGetValue(MUID, out configuration);
            if (configuration != null && configuration.ValueText != null)
            {
                return configuration.ValueText;
            }
            return defaultValue;
        }

        public bool GetBoolean(string MUID, bool defaultValue)
        {
            m_Configuration configuration;
            _configurationItemDictionary.TryGetValue(MUID, out configuration);
            // Booleans are read from the integer column, not a separate one. Any nonzero value,
            // such as 2 or -1, gives true, and 0 gives false.
            if (configuration != null && configuration.ValueInt.HasValue)
            {
                return configuration.ValueInt.Value != 0;
            }
            return defaultValue;
        }
    }
}
