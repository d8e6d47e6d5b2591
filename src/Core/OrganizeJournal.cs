/*
 * Persists the history of folder-tidying runs. Each batch keeps every move's source, destination
 * and category, plus the directories the run created, which is what putting things back requires.
 * The journal also keeps a running file total and the last run time.
 */
using System;
using System.Collections.Generic;

namespace GuluPet.Core
{
    /// <summary>一次次整理记下来，提供"一键撤销"。只记有业务意义的信息，量很小。</summary>
    public class OrganizeJournal
    {
        public List<OrganizeBatch> Batches { get; set; } = new List<OrganizeBatch>();
        public int TotalFiles { get; set; }
        public DateTime? LastRunLocal { get; set; }
    }

    public class OrganizeBatch
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public DateTime AtLocal { get; set; } = DateTime.Now;
        public List<OrganizeMove> Moves { get; set; } = new List<OrganizeMove>();
        public List<string> CreatedDirs { get; set; } = new List<string>();
        public bool Undone { get; set; }
        public string Summary { get; set; }
    }

    public class OrganizeMove
    {
        public string From { get; set; }
        public string To { get; set; }
        public string Category { get; set; }
    }
}
