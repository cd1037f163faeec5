/*
 * Saves a recovery state before opening the window, then checks the window title and that retained
 * work is logged on start.
 */
using System;
using MposExport;
using Xunit;

namespace MposExport.Tests
{
    [Collection("ui")]
    public sealed class StartTests
    {
        public StartTests(Hosts hosts) { hosts.Velrinia(); Hosts.ClearWork(); }

        [Fact]
        public void StartOpensTheWindowAndReportsRetainedWork()
        {
            // The store is disposed before the Ui is created.
            using (var store = new RecoveryStore())
                store.Save(new RecoveryState { Origin = "http://localhost:5088", AccountId = Guid.NewGuid(), TenantId = Guid.NewGuid(), ZipId = Guid.NewGuid() });
            using var ui = new Ui();
            Assert.Equal("Velrinia - mPos Desktop Import", ui.Do(() => ui.Form.Text));
            Assert.Contains("Retained work found.", ui.Log);
        }
    }
}
