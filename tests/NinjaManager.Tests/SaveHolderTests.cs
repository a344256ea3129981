/*
 * Checks that SaveHolder saves, overwrites, loads and deletes named settings templates, and that
 * settings saved to XML are read back by a new Core. Feedback is recorded only as its warning
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NinjaManagerApp;
using Xunit;

namespace NinjaManager.Tests
{
    public class SaveHolderTests
    {
        [Fact]
        public void TemplatesAreSavedOverwrittenLoadedAndDeleted()
        {
            Sandbox.FreshNtFolder();
            var core = Sandbox.StartCore();
            var holder = core.SaveHolder;
            var warnings = new List<bool>();
            Action<string, bool> feedback = (message, warning) => warnings.Add(warning);
            List<string> shown = null;

            // An empty name gives a warning and saves nothing.
            holder.SaveTemplate("", feedback, list => shown = list);
            Assert.Equal(new[] { true }, warnings);
            Assert.Empty(holder.SettingsList);

            core.ActiveSettings.WorkspaceWaitSec = 30;
            holder.SaveTemplate("Morning", feedback, list => shown = list);
            core.ActiveSettings.WorkspaceWaitSec = 40;
            holder.SaveTemplate("Evening", feedback, list => shown = list);
            core.ActiveSettings.WorkspaceWaitSec = 50;
            // Saving under an existing name overwrites it. The list stays at two, sorted Evening
            // before Morning, and Morning now holds 50.
            holder.SaveTemplate("Morning", feedback, list => shown = list);

            Assert.Equal(new[] { "Evening", "Morning" }, shown);
            Assert.Equal(50, holder.SettingsList.Single(s => s.Name == "Morning").WorkspaceWaitSec);

            // Loading copies the template, name included, into ActiveSettings.
            holder.LoadTemplate("Evening", feedback, null);
            Assert.Equal(40, core.ActiveSettings.WorkspaceWaitSec);
            Assert.Equal("Evening", core.ActiveSettings.Name);

            holder.DeleteTemplate("Morning", feedback, list => shown = list);
            Assert.Equal(new[] { "Evening" }, shown);
            // A new Core reading from disk no longer sees Morning, so the delete was written
            // through.
            Assert.Equal(new[] { "Evening" }, Sandbox.StartCore().SaveHolder.SettingsListVisual);
            // There were six feedback calls: four saves, the load and the delete. Only the
            // empty-name save warned.
            Assert.Equal(new[] { true, false, false, false, false, false }, warnings);
        }

        [Fact]
        public void SettingsSavedOnCloseComeBackAtTheNextStart()
        {
            Sandbox.FreshNtFolder();
            var first = Sandbox.StartCore();
            first.ActiveSettings.Days[2].NTCallActive = true;
            first.ActiveSettings.Days[2].HourString = "09";
            first.ActiveSettings.Days[2].MinuteString = "45";
            first.ActiveSettings.Priority = Settings.Priorities.High;
            // Saving stores the strings "09" and "45", and they come back as the numbers 9 and 45
            // in the next Core.
            first.SaveHolder.SaveToXml();

            var next = Sandbox.StartCore().ActiveSettings;

            Assert.True(next.Days[2].NTCallActive);
            Assert.Equal(9, next.Days[2].Hour);
            Assert.Equal(45, next.Days[2].Minute);
            Assert.Equal(Settings.Priorities.High, next.Priority);
        }
    }
}
