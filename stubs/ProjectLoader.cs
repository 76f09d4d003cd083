// Stand-in for the host's project-file loader (LANNOLOR.Amelia.ProjectLoaderPFS, LANNOLOR.Amelia.ProjectNodeData):
// reads a project file in PFS text that names the model database and, optionally, the natural-channel file:
//
//   [PROJECT]
//      Database = 'model.sqlite'
//      NaturalChannelFile = 'channels.xns11'
//   EndSect  // PROJECT
//
// Relative paths are resolved against the project file's folder; absolute paths are kept.
// Database is required (a missing one throws); NaturalChannelFile is optional.
using System.Collections.Generic;
using System.IO;
using LANNOLOR.Amelia.ProjectLoaderPFS.Interface.Services;
using LANNOLOR.Amelia.ProjectNodeData;
using LANNOLOR.Amelia.ProjectNodeData.SetupCommon;
using LANNOLOR.PFS;

namespace LANNOLOR.Amelia.ProjectNodeData
{
    public class ModuleData
    {
        // Absolute path of the model database.
        public string DatabaseFilePath { get; set; }
    }

    public class ProjectRootNodeData
    {
        public ModuleData ModuleData { get; } = new ModuleData();
    }
}

namespace LANNOLOR.Amelia.ProjectNodeData.SetupCommon
{
    public class ProjectNaturalChannelData
    {
        public ProjectNaturalChannelData(string filePath)
        {
            FilePath = filePath;
        }

        // Absolute path, or null when the project file names none.
        public string FilePath { get; }
    }
}

namespace LANNOLOR.Amelia.ProjectLoaderPFS.Interface.Services
{
    public enum ProjectFileReaderEnum
    {
        SetupCommon,
    }

    public interface IProjectReadDataDataStore
    {
        IDictionary<string, object> GetActiveModelReadDatas();
    }

    public interface IProjectFileOperations
    {
        IDictionary<ProjectFileReaderEnum, IProjectReadDataDataStore> ProjectModulesReaders { get; }

        ProjectRootNodeData ProjectRootNodeData { get; }

        void AddModuleLoader(ProjectFileReaderEnum module);

        void Read(string filePath);
    }

    public static class ServicesFactory
    {
        public static IProjectFileOperations CreateProjectFileOper()
        {
            return new ProjectFileOperations();
        }
    }

    internal class ProjectFileOperations : IProjectFileOperations
    {
        public IDictionary<ProjectFileReaderEnum, IProjectReadDataDataStore> ProjectModulesReaders { get; } =
            new Dictionary<ProjectFileReaderEnum, IProjectReadDataDataStore>();

        public ProjectRootNodeData ProjectRootNodeData { get; } = new ProjectRootNodeData();

        public void AddModuleLoader(ProjectFileReaderEnum module)
        {
            if (!ProjectModulesReaders.ContainsKey(module))
            {
                ProjectModulesReaders[module] = new SetupCommonReadDataStore();
            }
        }

        public void Read(string filePath)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(filePath));
            var file = new PFSFile(filePath);
            PFSSection project = file.GetTarget("PROJECT", 1);
            ProjectRootNodeData.ModuleData.DatabaseFilePath = Resolve(folder, project.GetKeyword("Database").GetParameter(1).ToString());

            PFSKeyword channels = project.FindKeyword("NaturalChannelFile", 1);
            if (ProjectModulesReaders.TryGetValue(ProjectFileReaderEnum.SetupCommon, out IProjectReadDataDataStore store))
            {
                ((SetupCommonReadDataStore) store).NaturalChannelFilePath =
                    channels == null ? null : Resolve(folder, channels.GetParameter(1).ToString());
            }
            file.Close();
        }

        private static string Resolve(string folder, string path)
        {
            return Path.GetFullPath(Path.Combine(folder, path));
        }
    }

    internal class SetupCommonReadDataStore : IProjectReadDataDataStore
    {
        public string NaturalChannelFilePath { get; set; }

        public IDictionary<string, object> GetActiveModelReadDatas()
        {
            return new Dictionary<string, object>
            {
                { "NaturalChannelName", new ProjectNaturalChannelData(NaturalChannelFilePath) },
            };
        }
    }
}
