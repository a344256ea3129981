/*
 * Holds one saved launch profile of options that XmlSerializer can write and read. Members marked
 * XmlIgnore are either computed or rebuilt at run time. The constructor fills the defaults,
 * including seven DayEntry rows. RefreshLists merges the connection and workspace lists with what
 * ConnectionSource and AppPaths currently report. ToCommandMessage then turns the enabled entries,
 * in their chosen Order, into a CommandMessage. Clone makes an independent copy by an XML round
 * trip, and CopyFrom writes an edited copy back property by property, raising PropertyChanged for
 * each one so bound views refresh.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using System.IO;
using System.Windows;
using GalreRo;
using Support;

namespace NinjaManagerApp
{
    /// <summary>
    /// Implements INotifyPropertyChanged, but the plain setters raise no event. Change
    /// notifications come only through RaisePropertyChanged, which CopyFrom calls once per copied
    /// property.
    /// </summary>
    public class Settings : INotifyPropertyChanged
    {
        string name;
        bool startWithWindows;
        string switchtoWorkspace;
        bool startScheduled;
        bool startInTray;
        bool startWithClient;
        bool startWithAutostart;
        bool trayOnMinimize;
        bool topmost;
        DayEntry[] days;
        string allHourString;
        string allMinuteString;
        Bits bit;
        bool useEmptyWorkspace;
        int workspaceWaitSec;
        /// <summary>
        /// Wait time that ToCommandMessage sends instead of workspaceWaitSec when it is called with
        /// isCache true.
        /// </summary>
        int workspaceWaitSecCache;
        Priorities priority;
        bool answerMBs;
        bool enableDelete;
        string delFromHourString;
        string delFromMinuteString;
        string delToHourString;
        string delToMinuteString;
        DeleteDays deleteDay;
        bool deleteCache;
        bool deleteTick;
        bool deleteMinute;
        bool deleteDaily;
        /// <summary>
        /// Backing field of LastDeleteTime, so it is serialized under that property name rather
        /// than this one.
        /// </summary>
        DateTime lastDelete;
        bool showedWarning;
        List<SelectableEntry> connections;
        List<SelectableEntry> workspaces;
        bool leaveWorkspaces;
        bool exitOnFinish;
        bool notification;
        bool cycleCharts;
        bool lockWorkstation;
        bool showAllWindows;
        DateTime lastUse;
        /// <summary>
        /// Derived list of enabled workspace names, filled by RebuildWorkspaceNames. It stays null
        /// until that method runs.
        /// </summary>
        List<string> workspacesString;

        public event PropertyChangedEventHandler PropertyChanged;

        public Settings()
        {
            Name = "NEW DATE";
            StartScheduled = false;
            StartWithWindows = false;
            StartWithClient = false;
            StartWithAutostart = false;
            TrayOnMinimize = true;
            ExitOnFinish = true;
            // Seven entries numbered 0 to 6, each labelled with its own resource string.
            // SetAllDayStrings later copies the shared hour or minute value onto every one of
            // them.
            Days = new DayEntry[]
            {
                new DayEntry
                {
                    Day = ResourceLoader.GetString(1958),
                    DayNo = 0,
                },
                new DayEntry
                {
                    Day = ResourceLoader.GetString(1971),
                    DayNo = 1,
                },
                new DayEntry
                {
                    Day = ResourceLoader.GetString(1984),
                    DayNo = 2,
                },
                new DayEntry
                {
                    Day = ResourceLoader.GetString(1999),
                    DayNo = 3,
                },
                new DayEntry
                {
                    Day = ResourceLoader.GetString(2018),
                    DayNo = 4,
                },
                new DayEntry
                {
                    Day = ResourceLoader.GetString(2035),
                    DayNo = 5,
                },
                new DayEntry
                {
                    Day = ResourceLoader.GetString(2048),
                    DayNo = 6,
                },
            };
            // Shared hour and minute values that SetAllDayStrings copies onto every day entry.
            AllHourString = ResourceLoader.GetString(2065);
            AllMinuteString = ResourceLoader.GetString(956);
            Bit = Bits.Bit64;
            Priority = Priorities.Normal;
            UseEmptyWorkspace = true;
            // With these defaults, ToCommandMessage sends 20 for a normal run and 90 when isCache
            // is true.
            WorkspaceWaitSec = 20;
            WorkspaceWaitSecCache = 90;
            AnswerMBs = false;
            DeleteDay = DeleteDays.EachDay;
            DelFromHourString = ResourceLoader.GetString(956);
            DelFromMinuteString = ResourceLoader.GetString(956);
            DelToHourString = ResourceLoader.GetString(956);
            DelToMinuteString = ResourceLoader.GetString(956);
            LockWorkstation = false;

            // Both lists start empty, so the Count checks in ToCommandMessage and the merges in
            // RefreshLists have a list to work on.
            Connections = new List<SelectableEntry>();
            Workspaces = new List<SelectableEntry>();
        }

        /// <summary>
        /// Computed from resources on each read and excluded from the saved XML. Clone therefore
        /// carries no copy of it.
        /// </summary>
        [XmlIgnore]
        public string VersionNumber => ResourceLoader.GetString(1765);
        [XmlIgnore]
        public string Title => ResourceLoader.GetString(1776);

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public bool StartWithWindows
        {
            get { return startWithWindows; }
            // Every assignment also calls Core.SetAutoStart. This includes the false set in the
            // constructor, and the assignments made when XmlSerializer or CopyFrom fill the
            // property.
            set
            {
                startWithWindows = value; Core.SetAutoStart(value);
            }
        }

        public bool StartScheduled
        {
            get { return startScheduled; }
            set { startScheduled = value; }
        }

        public bool StartInTray
        {
            get { return startInTray; }
            set { startInTray = value; }
        }

        public bool StartWithClient
        {
            get
            {
                return startWithClient;
            }

            set
            {
                startWithClient = value;
            }
        }

        public bool StartWithAutostart
        {
            get
            {
                return startWithAutostart;
            }

            set
            {
                startWithAutostart = value;
            }
        }

        public bool TrayOnMinimize
        {
            get { return trayOnMinimize; }
            set { trayOnMinimize = value; }
        }

        public bool Topmost
        {
            get
            {
                return topmost;
            }

            set
            {
                topmost = value;
            }
        }

        public DayEntry[] Days
        {
            get
            {
                return days;
            }

            set
            {
                days = value;
            }
        }

        public string AllHourString
        {
            get
            { return allHourString; }

            set
            {
                allHourString = value;
            }
        }

        public string AllMinuteString
        {
            get
            {
                return allMinuteString;
            }

            set
            {
                allMinuteString = value;
            }
        }

        public Bits Bit
        {
            get
            {
                return bit;
            }

            set
            {
                bit = value;
            }
        }

        public bool UseEmptyWorkspace
        {
            get
            {
                return useEmptyWorkspace;
            }

            set
            {
                useEmptyWorkspace = value;
            }
        }

        public int WorkspaceWaitSec
        {
            get { return workspaceWaitSec; }
            set { workspaceWaitSec = value; }
        }

        public int WorkspaceWaitSecCache
        {
            get { return workspaceWaitSecCache; }
            set { workspaceWaitSecCache = value; }
        }

        public Priorities Priority
        {
            get
            {
                return priority;
            }

            set
            {
                priority = value;
            }
        }

        public bool AnswerMBs
        {
            get
            {
                return answerMBs;
            }

            set
            {
                answerMBs = value;
            }
        }

        public bool EnableDelete
        {
            get
            {
                return enableDelete;
            }

            set
            {
                enableDelete = value;
            }
        }

        public string DelFromHourString
        {
            get { return delFromHourString; }
            set { delFromHourString = value; }
        }

        public string DelFromMinuteString
        {
            get { return delFromMinuteString; }
            set { delFromMinuteString = value; }
        }

        public string DelToHourString
        {
            get { return delToHourString; }
            set { delToHourString = value; }
        }

        public string DelToMinuteString
        {
            get { return delToMinuteString; }
            set { delToMinuteString = value; }
        }

        public DeleteDays DeleteDay
        {
            get
            {
                return deleteDay;
            }

            set
            {
                deleteDay = value;
            }
        }

        public bool DeleteCache
        {
            get { return deleteCache; }
            set { deleteCache = value; }
        }

        public bool DeleteTick
        {
            get { return deleteTick; }
            set { deleteTick = value; }
        }

        public bool DeleteMinute
        {
            get { return deleteMinute; }
            set { deleteMinute = value; }
        }

        public bool DeleteDaily
        {
            get { return deleteDaily; }
            set { deleteDaily = value; }
        }

        /// <summary>
        /// Persisted under this name, backed by the lastDelete field.
        /// </summary>
        public DateTime LastDeleteTime
        {
            get { return lastDelete; }
            set { lastDelete = value; }
        }

        public bool ShowedWarning
        {
            get { return showedWarning; }
            set { showedWarning = value; }
        }

        /// <summary>
        /// Enum.GetValues orders by unsigned value, so EachDay (-1) comes last. The sequence is
        /// Sunday (0), Monday through Saturday (1 to 6), then EachDay.
        /// </summary>
        [XmlIgnore]
        public IEnumerable<DeleteDays> DeleteDaysUI => Enum.GetValues(typeof(DeleteDays)).Cast<DeleteDays>();

        public List<SelectableEntry> Connections
        {
            get
            {
                return connections;
            }

            set
            {
                connections = value;
            }
        }

        public List<SelectableEntry> Workspaces
        {
            get
            {
                return workspaces;
            }

            set
            {
                workspaces = value;
            }
        }

        public bool LeaveWorkspaces
        {
            get
            {
                return leaveWorkspaces;
            }

            set
            {
                leaveWorkspaces = value;
            }
        }

        public bool ExitOnFinish
        {
            get
            {
                return exitOnFinish;
            }

            set
            {
                exitOnFinish = value;
            }
        }

        public bool Notification
        {
            get
            {
                return notification;
            }

            set
            {
                notification = value;
            }
        }

        public bool CycleCharts
        {
            get
            {
                return cycleCharts;
            }

            set
            {
                cycleCharts = value;
            }
        }

        public bool LockWorkstation
        {
            get
            {
                return lockWorkstation;
            }

            set
            {
                lockWorkstation = value;
            }
        }

        public bool ShowAllWindows
        {
            get
            {
                return showAllWindows;
            }

            set
            {
                showAllWindows = value;
            }
        }

        public DateTime LastUse
        {
            get { return lastUse; }
            set { lastUse = value; }
        }

        /// <summary>
        /// Not saved; it is rebuilt from Workspaces by RebuildWorkspaceNames after each load.
        /// </summary>
        [XmlIgnore]
        public List<string> WorkspacesString
        {
            get { return workspacesString; }
            set { workspacesString = value; }
        }

        /// <summary>
        /// Sent by ToCommandMessage only when LeaveWorkspaces is false and this value is not null
        /// or empty.
        /// </summary>
        public string SwitchtoWorkspace
        {
            get { return switchtoWorkspace; }
            set { switchtoWorkspace = value; }
        }

        /// <summary>
        /// CallerMemberName supplies the caller's property name when called from a setter. CopyFrom
        /// passes each name explicitly.
        /// </summary>
        internal void RaisePropertyChanged([CallerMemberName] string pPropertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(pPropertyName));
            }
        }

        /// <summary>
        /// Connections and Workspaces are filtered to enabled entries, sorted by ascending Order
        /// and reduced to their names. For example, A (Order 2, enabled), B (Order 1, enabled) and
        /// C (disabled) become [B, A]. An empty list leaves the message's own default in place.
        /// </summary>
        internal CommandMessage ToCommandMessage(bool isCache)
        {
            var commandMessage = new CommandMessage();

            if (Connections.Count > 0)
            {
                commandMessage.Connections = Connections.Where(e => e.IsEnabled).OrderBy(e => e.Order).Select(e => e.Name).ToList();
            }

            commandMessage.LeaveWorkspaces = LeaveWorkspaces;

            // Leaving workspaces skips both the workspace list and SwitchToWorkspace, so neither
            // is sent even if they are set.
            if (!commandMessage.LeaveWorkspaces)
            {
                if (Workspaces.Count > 0)
                {
                    commandMessage.Workspaces = Workspaces.Where(e => e.IsEnabled).OrderBy(e => e.Order).Select(e => e.Name).ToList();
                }

                if (!string.IsNullOrEmpty(SwitchtoWorkspace))
                {
                    commandMessage.SwitchToWorkspace = SwitchtoWorkspace;
                }
            }

            commandMessage.CycleCharts = CycleCharts;
            // isCache picks the longer cache wait, 90 seconds with the constructor defaults, over
            // the normal 20.
            commandMessage.WorkspaceWaitSec = isCache ? WorkspaceWaitSecCache : WorkspaceWaitSec;
            // AnswerMBs is sent under the message's DeactivateMBs name.
            commandMessage.DeactivateMBs = AnswerMBs;
            commandMessage.ShowAllWindows = ShowAllWindows;
            return commandMessage;
        }

        /// <summary>
        /// The order matters. LoadWorkspaces replaces the Workspaces list, so RebuildWorkspaceNames
        /// must run after it to read the fresh entries.
        /// </summary>
        internal void RefreshLists()
        {
            SyncConnections();
            LoadWorkspaces();
            RebuildWorkspaceNames();
        }

        /// <summary>
        /// isHour selects which shared value is copied to every day. Each DayEntry is then notified
        /// under the property name read from resources.
        /// </summary>
        internal void SetAllDayStrings(bool isHour)
        {
            foreach (var day in Days)
            {
                if (isHour)
                {
                    day.HourString = AllHourString;
                    day.OnPropertyChanged(ResourceLoader.GetString(1815));
                }
                else
                {
                    day.MinuteString = AllMinuteString;
                    day.OnPropertyChanged(ResourceLoader.GetString(1836));
                }
            }
        }

        /// <summary>
        /// Entries already present keep their IsEnabled and Order, and new names are added. The two
        /// special entries are then pulled out, the rest are sorted by name, and the two are
        /// appended at the end. Finally every name the source no longer reports is dropped.
        /// Example: existing [X, Y] with source [Y, Z, s1, s2] gives [Y, Z, s1, s2].
        /// </summary>
        internal void SyncConnections()
        {
            var newConnections = ConnectionSource.GetConnections(this);
            foreach (var item in newConnections)
            {
                if (!Connections.Any(e => e.Name == item))
                {
                    Connections.Add(new SelectableEntry(item, Connections));
                }
            }

            // Removing the two special entries before sorting keeps them out of alphabetical
            // order, so they can be placed last below.
            Connections.RemoveAll(e => e.Name == ResourceLoader.GetString(1861) || e.Name == ResourceLoader.GetString(1900));

            Connections = Connections.OrderBy(e => e.Name).ToList();

            Connections.Add(new SelectableEntry(ResourceLoader.GetString(1861), Connections));
            Connections.Add(new SelectableEntry(ResourceLoader.GetString(1900), Connections));

            // The special entries also disappear here if the source did not return them.
            Connections.RemoveAll(e => !newConnections.Contains(e.Name));

            // OrderBy(...).ToList() made a new list, so each entry is pointed at the list now held
            // in Connections.
            foreach (var item in Connections)
            {
                item.ParentList = Connections;
            }
        }

        /// <summary>
        /// The two special names exclude everything else. Naming one of them disables every other
        /// entry, including the other special one. Naming any ordinary connection disables only the
        /// two special entries and leaves the other ordinary ones untouched.
        /// </summary>
        internal void SetConnectionEnabled(string name)
        {
            var loginOrLogout = name == ResourceLoader.GetString(1861) || name == ResourceLoader.GetString(1900);

            foreach (var item in Connections)
            {
                // continue keeps an entry in two cases: it is the named special entry itself, or
                // an ordinary entry when the named one is ordinary.
                if ((!loginOrLogout || item.Name == name) &&
                    (loginOrLogout || !(item.Name == ResourceLoader.GetString(1861)) && !(item.Name == ResourceLoader.GetString(1900))))
                {
                    continue;
                }

                item.IsEnabled = false;
                item.OnPropertyChanged(ResourceLoader.GetString(1939));
            }
        }

        /// <summary>
        /// Same merge as SyncConnections but with no special entries. Existing entries keep their
        /// state, new names are added, missing ones are removed, and the list is sorted by name.
        /// </summary>
        private void LoadWorkspaces()
        {
            var newWorkspaces = AppPaths.GetAllWorkspaces();

            foreach (var item in newWorkspaces)
            {
                if (!Workspaces.Any(e => e.Name == item))
                {
                    Workspaces.Add(new SelectableEntry(item, Workspaces));
                }
            }

            Workspaces.RemoveAll(e => !newWorkspaces.Contains(e.Name));

            Workspaces = Workspaces.OrderBy(e => e.Name).ToList();

            // The sort produced a new list, so ParentList is reassigned to it on every entry.
            foreach (var item in Workspaces)
            {
                item.ParentList = Workspaces;
            }
        }

        /// <summary>
        /// Keeps Workspaces' list order, which is alphabetical after LoadWorkspaces, not the Order
        /// value that ToCommandMessage uses.
        /// </summary>
        internal void RebuildWorkspaceNames()
        {
            WorkspacesString = Workspaces.Where(e => e.IsEnabled).Select(e => e.Name).ToList();
        }

        /// <summary>
        /// Returns the enabled workspace with the highest Order, or an empty string when none is
        /// enabled. Example: enabled Orders 1, 3, 2 return the entry with 3. OrderByDescending is
        /// stable, so on a tie the first in list order wins.
        /// </summary>
        internal string GetLatestWorkspaceName()
        {
            var enableds = Workspaces.Where(e => e.IsEnabled);

            if (enableds.Count() == 0)
            {
                return string.Empty;
            }

            return enableds.OrderByDescending(e => e.Order).Select(e => e.Name).ToList()[0];
        }

        /// <summary>
        /// Serializing and deserializing gives a copy that shares no list or array with this
        /// instance. XmlIgnore members are not carried, so the clone's WorkspacesString is null.
        /// The Settings created first is replaced by the deserialized one.
        /// </summary>
        internal Settings Clone()
        {
            var result = new Settings();
            using (var stream = new MemoryStream())
            {
                var ser = new XmlSerializer(GetType());
                ser.Serialize(stream, this);
                stream.Position = 0;
                result = (Settings)ser.Deserialize(stream);
            }
            return result;
        }

        /// <summary>
        /// Every public instance property with a setter is copied by reflection and then announced
        /// through PropertyChanged. Lists and the Days array are assigned by reference, so
        /// afterwards this instance shares them with the source. Setters with side effects, such as
        /// StartWithWindows, run again.
        /// </summary>
        internal void CopyFrom(Settings clonedSettings)
        {
            try
            {
                var sourceProperties = clonedSettings.GetType().GetProperties(
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                );

                foreach (var sourceprop in sourceProperties) 
                {
                    var dstProp = GetType().GetProperty(sourceprop.Name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                    if (dstProp != null && dstProp.CanWrite)
                    {
                        dstProp.SetValue(this, sourceprop.GetValue(clonedSettings));
                        RaisePropertyChanged(dstProp.Name);
                    }
                }
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// The constructor defaults this to Bit64.
        /// </summary>
        public enum Bits
        {
            Bit32,
            Bit64,
        }

        /// <summary>
        /// The weekday values equal the matching DayOfWeek numbers, so Sunday is 0 and Saturday is
        /// 6. EachDay uses -1, which lies outside that range.
        /// </summary>
        public enum DeleteDays
        {
            EachDay = -1,
            Monday = (int)DayOfWeek.Monday,
            Tuesday = (int)DayOfWeek.Tuesday,
            Wednesday = (int)DayOfWeek.Wednesday,
            Thursday = (int)DayOfWeek.Thursday,
            Friday = (int)DayOfWeek.Friday,
            Saturday = (int)DayOfWeek.Saturday,
            Sunday = (int)DayOfWeek.Sunday,
        }

        /// <summary>
        /// Normal is the constructor default and also the zero value.
        /// </summary>
        public enum Priorities
        {
            Normal,
            AboveNormal,
            High,
        }

    }
}
