// Stand-in for the TaskService, TaskDefinition and trigger list of the TaskScheduler package: the package's
// TaskService drives the Windows Task Scheduler service and cannot start without Windows. Written from the
// project's caller (EmailScheduleSettings.ToJson): a new task definition takes triggers and gives the task XML
// of them in the Task Scheduler schema, each trigger written by the package's own trigger classes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Microsoft.Win32.TaskScheduler
{
    internal sealed class TaskService : IDisposable
    {
        public TaskDefinition NewTask()
        {
            return new TaskDefinition();
        }

        public void Dispose()
        {
        }
    }

    internal sealed class TaskDefinition
    {
        private static readonly XNamespace TaskNamespace = "http://schemas.microsoft.com/windows/2004/02/mit/task";

        public List<Trigger> Triggers { get; } = new List<Trigger>();

        public string XmlText
        {
            get
            {
                var xml = new StringBuilder();
                using (var writer = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    writer.WriteStartElement("Task", TaskNamespace.NamespaceName);
                    writer.WriteAttributeString("version", "1.2");
                    writer.WriteStartElement("Triggers");
                    foreach (var trigger in Triggers)
                    {
                        // Daily, weekly and monthly triggers are calendar triggers; the others are named by their type.
                        writer.WriteStartElement(trigger is ICalendarTrigger && !(trigger is TimeTrigger) ? "CalendarTrigger" : trigger.TriggerType + "Trigger");
                        ((IXmlSerializable)trigger).WriteXml(writer);
                        writer.WriteEndElement();
                    }
                    writer.WriteEndDocument();
                }

                // The service keeps "run on the last day of the month" as the day "Last", which the triggers don't write.
                var task = XDocument.Parse(xml.ToString());
                foreach (var (element, trigger) in task.Root.Element(TaskNamespace + "Triggers").Elements().Zip(Triggers))
                {
                    if ((trigger as MonthlyTrigger)?.RunOnLastDayOfMonth == true)
                    {
                        element.Descendants(TaskNamespace + "DaysOfMonth").Single().Add(new XElement(TaskNamespace + "Day", "Last"));
                    }
                }
                return task.ToString(SaveOptions.DisableFormatting);
            }
        }
    }
}
