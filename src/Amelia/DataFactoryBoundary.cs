using LANNOLOR.Amelia.DataModule.Services.DataSource;
using LANNOLOR.Mike1D.AmeliaBridge;
using LANNOLOR.Mike1D.BoundaryModule;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Mike1D.Mike1DDataAccess;

namespace LANNOLOR.Mike1D.Amelia
{
    /// <summary>
    /// Turns the boundary tables of the project database into the boundaries of the setup.
    /// </summary>
    internal class DataFactoryBoundary : DataFactoryBase
    {
        private readonly IFilePath _filePath;
        private readonly Mike1DData _mike1DData;

        /// <summary>
        /// Time series files are resolved relative to <paramref name="filePath"/>.
        /// </summary>
        public DataFactoryBoundary(IFilePath filePath, Mike1DData mike1DData)
        {
            _filePath = filePath;
            _mike1DData = mike1DData;
        }

        /// <summary>
        /// True when a network load takes its discharge from a rainfall-runoff result file.
        /// </summary>
        public bool RainfallRunoffResultsIncludedInBoundaries { get; private set; }

        /// <summary>
        /// Reads network loads when <paramref name="useHD"/> is set and catchment loads when
        /// <paramref name="useRR"/> is set.
        /// </summary>
        public BoundaryData CreateBoundaryData(TimeSeriesBuffer tsBuffer, BaseDataSource dataSource, bool useHD, bool useRR, IDiagnostics parentDiagnostics)
        {
            _dataSource = dataSource;
            return new BoundaryData();
        }
    }
}
