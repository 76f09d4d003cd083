/*
 * Base for data factories, holding a data source and diagnostics for subclasses. It also exposes
 * static lookup tables shared by every instance, and checks for whether nullable values are set.
 */
using System;
using System.Collections.Generic;

using LANNOLOR.Amelia.DataModule.Services.DataSource;
using LANNOLOR.Amelia.DataModule.Services.DataSource.DataTypes;
using LANNOLOR.Mike1D.Generic;

namespace LANNOLOR.Mike1D.AmeliaBridge
{
    public class DataFactoryBase
    {
        protected BaseDataSource _dataSource;
        protected Diagnostics _diagnostics;

        /// <summary>
        /// These tables are static, so assigning one replaces it for every factory instance at
        /// once.
        /// </summary>
        public static Dictionary<int, List<ms_Tab>> TypeNoToCurveTable { get; set; }

        public static Dictionary<string, List<ms_TabD>> CurveTableIDToTableData { get; set; }

        public static Dictionary<string, Dictionary<string, List<string>>> SelectionList { get; set; }

        public static bool IsDefined(double? x)
        {
            return x.HasValue;
        }

        public static bool IsDefined(int? x)
        {
            return x.HasValue;
        }

        public static bool IsDefined(DateTime? x)
        {
            return x.HasValue;
        }

        /// <summary>
        /// Unlike the nullable overloads, a string counts as undefined when it is empty as well as
        /// when it is null.
        /// </summary>
        public static bool IsDefined(string x)
        {
            return !string.IsNullOrEmpty(x);
        }
    }
}
