using System;
using System.Collections.Generic;
using System.Linq;
using CYNOVIA.Core.Models;

namespace CYNOVIA.Core.Services
{
    /// <summary>
    /// Named layouts of both panels, kept in workspaces.json beside the settings. Every change is
    /// saved at once.
    /// </summary>
    public class WorkspaceManager
    {
        private const string FileName = "workspaces.json";

        public static WorkspaceManager Instance { get; } = new WorkspaceManager();

        public List<WorkspaceProfile> Workspaces { get; private set; } = new();

        public WorkspaceManager()
        {
            LoadWorkspaces();
        }

        public void LoadWorkspaces() => Workspaces = SettingsManager.ReadJson<List<WorkspaceProfile>>(FileName) ?? new List<WorkspaceProfile>();

        public void SaveWorkspaces() => SettingsManager.WriteJson(FileName, Workspaces);

        /// <summary>
        /// A workspace of the same name, in any case, takes the new panels; otherwise a new one is
        /// added.
        /// </summary>
        public WorkspaceProfile AddOrUpdateWorkspace(string name, PanelState left, PanelState right, string activeSide)
        {
            var workspace = Workspaces.FirstOrDefault(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase));
            if (workspace == null)
            {
                workspace = new WorkspaceProfile { Name = name };
                Workspaces.Add(workspace);
            }
            workspace.LeftPanel = left;
            workspace.RightPanel = right;
            workspace.ActiveSide = activeSide;
            workspace.LastUsedAt = DateTime.Now;
            SaveWorkspaces();
            return workspace;
        }

        public void RenameWorkspace(string id, string name)
        {
            var workspace = Workspaces.FirstOrDefault(w => w.Id == id);
            if (workspace == null) return;
            workspace.Name = name;
            SaveWorkspaces();
        }

        public void RemoveWorkspace(string id)
        {
            Workspaces.RemoveAll(w => w.Id == id);
            SaveWorkspaces();
        }
    }
}
