/*
 * Holds one imported calendar event as plain public fields, with an empty title, empty recurrence
 * and empty day list by default.
 */
using System;
using System.Collections.Generic;

namespace GuluPet.Calendar
{
    /// <summary>ics 导入得到的单个事件：标题、重复规则、开始时间、星期、次数与截止时间。</summary>
    public class IcsEvent
    {
        public string Summary = "";
        public string Recurrence = "";
        public DateTime StartLocal;
        public bool HasTime;
        public List<DayOfWeek> Days = new List<DayOfWeek>();
        public int Count;
        public DateTime? UntilLocal;
    }
}
