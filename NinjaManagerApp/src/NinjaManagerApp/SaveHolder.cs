/*
 * Keeps a list of named Settings templates plus the last active settings, and stores both in one
 * XML save file. LoadFromXml builds the holder from that file, or an empty one, attaches the Core,
 * and makes the stored last settings the core's active settings. The template methods then work
 * between the stored list and the core's ActiveSettings and report through a feedback callback
 * whose bool marks an error. Saving and deleting rewrite the whole file through SaveToXml.
 * ParentCore is set only in LoadFromXml, so these methods need a holder created there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Support;

namespace NinjaManagerApp
{
    //this class is used to hold info to be saved outside of settings
    public class SaveHolder
    {
        Settings lastSettings;
        List<Settings> settingsList;
        Core parentCore;
        Settings loadedSettings;

        public SaveHolder()
        {
            SettingsList = new List<Settings>();
        }

        public Settings LastSettings { get => lastSettings; set => lastSettings = value; }
        public List<Settings> SettingsList { get => settingsList; set => settingsList = value; }

        [XmlIgnore]
        public List<string> SettingsListVisual
        {
            // Returns a new, sorted list of names, so callers get a snapshot. XmlIgnore keeps this
            // derived list out of the file.
            get => new List<string>(SettingsList.Select(e => e.Name).OrderBy(e => e).ToList());
        }
        private Core ParentCore { get => parentCore; set => parentCore = value; }
        internal Settings LoadedSettings { get => loadedSettings; set => loadedSettings = value; }

        public void LoadTemplate(string name, Action<string, bool> feedback, Action<Settings> updateCallback)
        {
            // Names are compared with string ==, which is exact and case-sensitive, and only the
            // first match is loaded.
            Settings selected = SettingsList.FirstOrDefault(e => e.Name == name);
            if (selected == null)
            {
                feedback?.Invoke("Template does not exist!", true);
                return;
            }
            // The template's lists are refreshed before cloning, and the active settings are
            // refreshed again after CopyFrom, before the update callback sees them.
            selected.RefreshLists();
            Settings clone = selected.Clone();
            ParentCore.ActiveSettings.CopyFrom(clone);
            ParentCore.ActiveSettings.RefreshLists();
            updateCallback?.Invoke(ParentCore.ActiveSettings);
            feedback?.Invoke("Template [" + name + "] loaded successfully!", false);
        }
        public void SaveTemplate(string name, Action<string, bool> feedback, Action<List<string>> updateVisualList)
        {
            if (string.IsNullOrEmpty(name))
            {
                feedback?.Invoke("Template name cannot be empty!", true);
                return;
            }
            Settings selected = SettingsList.FirstOrDefault(e => e.Name == name);
            string overwrittenStr = "";
            if (selected != null)
            {
                // A template with the same name is replaced. The old entry is removed and the new
                // clone is appended, so it ends up at the end of SettingsList, while the visual
                // list stays sorted.
                SettingsList.Remove(selected);
                overwrittenStr = "[Existing template was overwritten!]";
            }
            selected = ParentCore.ActiveSettings.Clone();
            selected.Name = name;
            SettingsList.Add(selected);
            feedback?.Invoke("Template [" + name + "] saved successfully!" + overwrittenStr, false);
            updateVisualList?.Invoke(SettingsListVisual);
            SaveToXml();
        }
        public void DeleteTemplate(string name, Action<string, bool> feedback, Action<List<string>> updateVisualList)
        {
            if (string.IsNullOrEmpty(name))
            {
                feedback?.Invoke("Template name cannot be empty!", true);
                return;
            }
            bool exists = SettingsList.Any(e => e.Name == name);
            if (!exists)
            {
                feedback?.Invoke("Template [" + name + "] does not exist!", true);
                return;
            }
            // RemoveAll drops every entry with this name, including duplicates that may have been
            // read from the file.
            SettingsList.RemoveAll(e => e.Name == name);
            updateVisualList?.Invoke(SettingsListVisual);
            feedback?.Invoke("Template [" + name + "] deleted successfully!", false);
            SaveToXml();
        }
        public void SaveToXml()
        {
            try
            {
                string path = AppPaths.GetSaveFilePath();
                if (string.IsNullOrEmpty(path))
                {
                    return;
                }
                // LastSettings is set to the active settings object itself just before writing, so
                // the file records what is active at save time.
                LastSettings = ParentCore.ActiveSettings;

                using (TextWriter tw = new StreamWriter(path))
                {
                    // XmlSerializer writes only public read-write members, so ParentCore and
                    // LoadedSettings are left out of the file.
                    XmlSerializer serializer = new XmlSerializer(GetType());
                    serializer.Serialize(tw, this);
                }

            }
            catch (System.Exception ex)
            {
                Core.ShowMessage(ex.Message, "SaveHolder.SaveToXml");
            }
        }
        public static SaveHolder LoadFromXml(Core core)
        {
            SaveHolder result = new SaveHolder();
            try
            {
                string path = AppPaths.GetSaveFilePath();
                // This return still runs the finally block, so a missing file still gives a holder
                // with a core and default settings.
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    return result;
                }
                XmlSerializer serializer = new XmlSerializer(typeof(SaveHolder));
                using (TextReader reader = new StreamReader(path))
                {
                    result = (SaveHolder)serializer.Deserialize(reader);
                }
            }
            catch (System.Exception ex)
            {
                Core.ShowMessage(ex.Message, "SaveHolder.SaveToXml");
                // Any read or parse error falls back to an empty holder, and the next save
                // overwrites the file.
                result = new SaveHolder();
            }
            finally
            {
                result.ParentCore = core;
                // A file without LastSettings, or a fresh holder, gets new Settings, so
                // core.ActiveSettings is never left null here.
                if (result.LastSettings == null)
                {
                    result.LastSettings = new Settings();
                }
                core.ActiveSettings = result.LastSettings;
                core.ActiveSettings.RefreshLists();
            }
            return result;

        }
    }
}
