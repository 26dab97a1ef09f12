/*
 * Converts a Windows Task Scheduler calendar trigger between JSON, a Trigger object and a
 * five-field cron string. FromJson turns the JSON into XML, picks weekly or monthly by which
 * schedule element sits under the root CalendarTrigger, then fills the matching trigger through
 * its XML reader. ToJson goes the other way: it places Trigger in an unregistered task definition
 * and cuts its CalendarTrigger element out as JSON. ToCronString reads only Trigger, switching on
 * the trigger's own type rather than the TriggerType property.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json;
using MelroVan.DAL;

namespace MelroVan.BL
{
    public class EmailScheduleSettings
    {
        /// <summary>
        /// Every ns: prefix in the XPath queries here is bound to this namespace, so elements
        /// outside it never match.
        /// </summary>
        private const string TaskSchedulerNamespace = "http://schemas.microsoft.com/windows/2004/02/mit/task";

        public TaskTriggerType TriggerType { get; set; }

        public Trigger Trigger { get; set; }

        /// <summary>
        /// Any JSON without a ScheduleByWeek or ScheduleByMonth element below a root
        /// CalendarTrigger in the task namespace ends in NotSupportedException.
        /// </summary>
        public static EmailScheduleSettings FromJson(string json)
        {
            TaskTriggerType? triggerType = null;

            var doc = JsonConvert.DeserializeXmlNode(json);
            var nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("ns", TaskSchedulerNamespace);

            // Weekly is tested first, so a document holding both schedule elements becomes a
            // weekly trigger.
            if (doc.SelectSingleNode("ns:CalendarTrigger/ns:ScheduleByWeek", nsmgr) != null)
            {
                triggerType = TaskTriggerType.Weekly;
            }
            else if (doc.SelectSingleNode("ns:CalendarTrigger/ns:ScheduleByMonth", nsmgr) != null)
            {
                triggerType = TaskTriggerType.Monthly;
            }

            Trigger trigger;

            switch (triggerType)
            {
                case TaskTriggerType.Weekly:
                    trigger = GetWeeklyTrigger(doc);
                    break;

                case TaskTriggerType.Monthly:
                    trigger = GetMonthlyTrigger(doc, nsmgr);
                    break;

                default:
                    throw new NotSupportedException("Unsupported calendar trigger type.");
            }

            return new EmailScheduleSettings
            {
                TriggerType = triggerType.Value,
                Trigger = trigger
            };
        }

        public string ToJson(Newtonsoft.Json.Formatting formatting = Newtonsoft.Json.Formatting.None)
        {
            using (var svc = new TaskService())
            {
                var taskDef = svc.NewTask();
                taskDef.Triggers.Add(Trigger);

                var xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(taskDef.XmlText);

                var nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
                nsmgr.AddNamespace("ns", TaskSchedulerNamespace);

                // A non-calendar trigger serializes under another element name, so nothing is
                // found and the call throws.
                var ndTrigger = xmlDoc.SelectSingleNode("//ns:Triggers/ns:CalendarTrigger", nsmgr);
                if (ndTrigger == null)
                {
                    throw new NotSupportedException("Only CalendarTriggers are supported.");
                }

                // Copying the element into its own document makes CalendarTrigger the JSON root,
                // which is the shape FromJson's queries expect.
                var xmlTrigger = new XmlDocument();
                xmlTrigger.LoadXml(ndTrigger.OuterXml);

                return JsonConvert.SerializeXmlNode(xmlTrigger, formatting);
            }
        }

        private static Trigger GetWeeklyTrigger(XmlDocument doc)
        {
            var weeklyTrigger = new WeeklyTrigger(0);

            using (var sr = new StringReader(doc.OuterXml))
            using (var xr = new XmlTextReader(sr))
            {
                ((IXmlSerializable)weeklyTrigger).ReadXml(xr);
            }

            return weeklyTrigger;
        }

        private static Trigger GetMonthlyTrigger(XmlDocument doc, XmlNamespaceManager nsmgr)
        {
            var monthlyTrigger = new MonthlyTrigger();

            using (var sr = new StringReader(doc.OuterXml))
            using (var xr = new XmlTextReader(sr))
            {
                ((IXmlSerializable)monthlyTrigger).ReadXml(xr);
            }

            // Set after ReadXml from any Day element whose text is Last, so this value replaces
            // whatever the reader produced.
            monthlyTrigger.RunOnLastDayOfMonth = doc.SelectSingleNode("//ns:Day[text() = 'Last']", nsmgr) != null;

            return monthlyTrigger;
        }

        public string ToCronString(long? repeatInterval)
        {
            // Insertion order is the cron field order, so joining the values yields minute hour
            // date month weekday; month always stays *.
            var cronValues = new OrderedDictionary<string, string>
            {
                {"minute", "*"},
                {"hour", "*"},
                {"date", "*"},
                {"month", "*"},
                {"weekday", "*"},
            };

            var startBoundary = Trigger.StartBoundary.Hour;
            var startDate = Trigger.StartBoundary.Minute;

            if (repeatInterval.HasValue)
            {
                cronValues["minute"] = $"*/{repeatInterval.Value}";
            }
            else
            {
                cronValues["minute"] = startDate.ToString();
            }

            if (!repeatInterval.HasValue)
            {
                cronValues["hour"] = startBoundary.ToString();
            }

            if (Trigger.TriggerType == TaskTriggerType.Weekly)
            {
                var weeklyTrigger = Trigger as WeeklyTrigger;
                // Keeps each flag set in DaysOfWeek except the combined AllDays value and takes
                // its first three letters, so Monday and Friday give Mon,Fri.
                var cronDowString = Enum.GetValues(typeof(DaysOfTheWeek)).Cast<DaysOfTheWeek>()
                    .Where(f => (f & weeklyTrigger.DaysOfWeek) == f && f != DaysOfTheWeek.AllDays)
                    .Select(x => $"{x.ToString().Substring(0, 3)}").ToList();

                cronValues["weekday"] = string.Join(",", cronDowString);
            }

            if (Trigger.TriggerType == TaskTriggerType.Monthly)
            {
                var monthlyTrigger = Trigger as MonthlyTrigger;
                // Days are listed as set, and L is appended for the last-day flag: days 1 and 15
                // plus last day give "1,15,L".
                var cronDays = monthlyTrigger.DaysOfMonth.Select(x => $"{x.ToString()}").ToList();
                if (monthlyTrigger.RunOnLastDayOfMonth)
                {
                    cronDays.Add("L");
                }

                cronValues["date"] = string.Join(",", cronDays);
            }

            return string.Join(" ", cronValues.Select(x => x.Value).ToArray());
        }
    }
}
