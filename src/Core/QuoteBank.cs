/*
 * Maps each quote category to its candidate lines, as read from a quotes JSON resource.
 */
using System.Collections.Generic;

namespace GuluPet.Core
{
    /// <summary>语录库：类别 → 候选语句。</summary>
    public class QuoteBank
    {
        public Dictionary<string, List<string>> Lines { get; set; } = new Dictionary<string, List<string>>();
    }
}
