using System;
using System.Collections.Generic;

namespace CYNOVIA.Core.Models
{
    /// <summary>
    /// What a file panel needs to come back as it was: its tabs, sort order, cursor and column
    /// widths.
    /// </summary>
    public class PanelState
    {
        public string CurrentPath { get; set; } = "";
        public int ActiveTabIndex { get; set; }
        public string SortColumn { get; set; } = "Name";
        public bool SortAscending { get; set; } = true;
        public string? SelectedFileName { get; set; }
        public List<TabState> Tabs { get; set; } = new();
        public double ColWidthName { get; set; }
        public double ColWidthExt { get; set; }
        public double ColWidthSize { get; set; }
        public double ColWidthDate { get; set; }
        public double ColWidthAttr { get; set; }
    }

    public class TabState
    {
        public string? Title { get; set; }
        public string Path { get; set; } = "";
        public ConnectionProfile? Profile { get; set; }
        public bool IsActive { get; set; }
    }

    public class WorkspaceProfile
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = "";
        public DateTime LastUsedAt { get; set; } = DateTime.Now;
        public PanelState LeftPanel { get; set; } = new();
        public PanelState RightPanel { get; set; } = new();
        public string ActiveSide { get; set; } = "Left";
    }
}
