/*
 * One test a job of the clock, drawer, shift, cashier, settings, registration, storage and service
 * commands, run through Device against the stand-in register; each runs the blocking and the
 * awaitable form.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BrataFen.Commands;
using BrataFen.Configuration;
using BrataFen.Models;
using BrataFen.Models.Settings;
using BrataFen.Models.Types.Drawer;
using BrataFen.Models.Types.Printer;
using BrataFen.Models.Types.Receipt;
using DeviceStandIn;
using Xunit;

namespace BrataFen.Tests
{
    /// <summary>
    /// The tests share no state: each builds its own StandIn inside a using block and reaches the
    /// register only through its Device property, so no test depends on another having run first.
    /// </summary>
    public class CommandsTests
    {
        [Fact]
        public async Task ClockIsSetReadAndChecked()
        {
            using (var standIn = new StandIn())
            {
                var device = standIn.Device;
                // Setting the clock one hour ahead makes the read-back checkable as an offset. The
                // 59 to 61 minute window leaves a minute either way for the time between the
                // calls, and a clock an hour off must report as not synced.
                device.SetDateTime(DateTime.Now.AddHours(1));
                Assert.InRange((device.GetDateTime() - DateTime.Now).TotalMinutes, 59, 61);
                Assert.False(device.IsDateTimeSynced());

                // The awaitable set is called with no argument. The read that follows must land
                // within five seconds of the host clock and report synced, which shows this form
                // brings the register to the current time.
                await device.SetDateTimeAsync();
                Assert.InRange((await device.GetDateTimeAsync() - DateTime.Now).TotalSeconds, -5, 5);
                Assert.True(await device.IsDateTimeSyncedAsync());
            }
        }

        [Fact]
        public async Task DrawerOpensAndReportsIt()
        {
            using (var standIn = new StandIn())
            {
                // The drawer starts closed. Both the blocking and the awaitable open run before
                // the check, so opening a drawer that is already open must not throw, though the
                // check cannot tell which call opened it.
                Assert.False(await standIn.Device.IsDrawerOpenedAsync());
                standIn.Device.OpenDrawer();
                await standIn.Device.OpenDrawerAsync();
                Assert.True(standIn.Device.IsDrawerOpened());
            }
        }

        [Fact]
        public async Task ShiftOpensOnceAndCloses()
        {
            using (var standIn = new StandIn())
            {
                var device = standIn.Device;
                // The shift commands are exercised only after a registration made with
                // RulesTests.ValidRegistration.
                device.Register(RulesTests.ValidRegistration());

                device.OpenShift();
                // A second open while a shift is open is refused with a plain Exception. Only part
                // of the message is matched, so the rest of its wording may vary.
                var second = Assert.Throws<Exception>(() => device.OpenShift());
                Assert.Contains("Другое состояние ФН", second.Message);
                device.CloseShift();

                await device.OpenShiftAsync();
                // The open shift is confirmed through the fiscal storage settings, between the
                // awaitable open and close.
                Assert.True(device.GetFiscalStorageSettings().IsShiftOpened);
                await device.CloseShiftAsync();
                // Closing a shift that is already closed must throw, mirroring the double open
                // above.
                await Assert.ThrowsAsync<Exception>(() => device.CloseShiftAsync());
            }
        }

        [Fact]
        public async Task ShiftTotalsArePrinted()
        {
            using (var standIn = new StandIn())
            {
                // Both forms only have to complete without an exception, since nothing printed is
                // inspected.
                standIn.Device.PrintCurrentShiftTotals();
                await standIn.Device.PrintCurrentShiftTotalsAsync();
            }
        }

        [Fact]
        public async Task CashierIsSetAndReadBack()
        {
            using (var standIn = new StandIn())
            {
                var device = standIn.Device;
                // The name holds Cyrillic letters and an ampersand, so the round trip covers
                // non-ASCII text and a punctuation sign. All three fields must come back
                // unchanged.
                device.SetCashier(new Cashier { Name = "Иванов & сын", FiscalId = "500100732259", IsPermanent = true });
                var cashier = device.GetCurrentCashier();
                Assert.Equal(("Иванов & сын", "500100732259", true), (cashier.Name, cashier.FiscalId, cashier.IsPermanent));

                // Only Name is set here. The read-back gives an empty FiscalId and a false
                // IsPermanent, so nothing is carried over from the previous cashier.
                await device.SetCashierAsync(new Cashier { Name = "Петров" });
                cashier = await device.GetCurrentCashierAsync();
                Assert.Equal(("Петров", "", false), (cashier.Name, cashier.FiscalId, cashier.IsPermanent));
            }
        }

        [Fact]
        public async Task NetworkSettingsAreSetAndReadBack()
        {
            using (var standIn = new StandIn())
            {
                // The settings are read first and edited in place, so the fields left untouched
                // keep the values the register reported.
                var settings = standIn.Device.GetNetworkSettings();
                settings.Address = "10.0.0.2";
                settings.Port = 6000;
                standIn.Device.SetNetworkSettings(settings);
                Assert.Equal("10.0.0.2", (await standIn.Device.GetNetworkSettingsAsync()).Address);

                // The same object is sent again with one more change. The blocking read then shows
                // that the port from the first set survived alongside the new DNS address.
                settings.DnsAddress = "10.0.0.53";
                await standIn.Device.SetNetworkSettingsAsync(settings);
                var back = standIn.Device.GetNetworkSettings();
                Assert.Equal((6000, "10.0.0.53"), (back.Port, back.DnsAddress));
            }
        }

        [Fact]
        public async Task DataOperatorSettingsAreSetAndReadBackWithTheMarkingEndPoints()
        {
            using (var standIn = new StandIn())
            {
                var settings = standIn.Device.GetDataOperatorSettings();
                // The endpoint is given as a tcp URI and must come back split into the host
                // ofd.test and the port 21101.
                settings.Connection.EndPoint = new SimpleEndPoint(new Uri("tcp://ofd.test:21101"));
                settings.MarkingKeysUpdateEndPoint.Host = "keys.test";
                settings.TransportOverPos = true;
                // The second argument true sends the marking endpoints as well, which is why the
                // keys host change sticks.
                standIn.Device.SetDataOperatorSettings(settings, true);

                var back = await standIn.Device.GetDataOperatorSettingsAsync();
                Assert.Equal(("ofd.test", 21101, "keys.test", true),
                    (back.Connection.EndPoint.Host, back.Connection.EndPoint.Port, back.MarkingKeysUpdateEndPoint.Host, back.TransportOverPos));

                // Without marking the endpoints are not sent and stay as they were.
                back.MarkingOperatorEndPoint.Host = "other.test";
                await standIn.Device.SetDataOperatorSettingsAsync(back, false);
                // A fresh blocking read is used here rather than back, because back itself still
                // holds the edited host.
                Assert.Equal("localhost", standIn.Device.GetDataOperatorSettings().MarkingOperatorEndPoint.Host);
            }
        }

        [Fact]
        public async Task DrawerSettingsAreSetAndReadBack()
        {
            using (var standIn = new StandIn())
            {
                // The settings come from the awaitable read and are changed in two steps. The
                // second set sends the object still holding Pin2 and 40, and only the fall
                // duration is checked after it.
                var settings = await standIn.Device.GetDrawerSettingsAsync();
                settings.Pin = PinType.Pin2;
                settings.PulseFrontDuration = 40;
                standIn.Device.SetDrawerSettings(settings);
                // GetDrawerSettings is called twice, one round trip for each field checked.
                Assert.Equal((PinType.Pin2, 40), (standIn.Device.GetDrawerSettings().Pin, standIn.Device.GetDrawerSettings().PulseFrontDuration));

                settings.PulseFallDuration = 60;
                await standIn.Device.SetDrawerSettingsAsync(settings);
                Assert.Equal(60, standIn.Device.GetDrawerSettings().PulseFallDuration);
            }
        }

        [Fact]
        public async Task ReceiptSettingsAreSetAndReadBack()
        {
            using (var standIn = new StandIn())
            {
                // As with the drawer, the object read here is changed and sent twice. Only the
                // fields changed in each step are checked after that step.
                var settings = standIn.Device.GetReceiptSettings();
                settings.Rounding = RoundingType.To1Ruble;
                settings.UseAutoCutter = false;
                standIn.Device.SetReceiptSettings(settings);
                var back = await standIn.Device.GetReceiptSettingsAsync();
                Assert.Equal((RoundingType.To1Ruble, false), (back.Rounding, back.UseAutoCutter));

                settings.QrCodeAlignment = QrCodeAlignmentType.Right;
                await standIn.Device.SetReceiptSettingsAsync(settings);
                Assert.Equal(QrCodeAlignmentType.Right, standIn.Device.GetReceiptSettings().QrCodeAlignment);
            }
        }

        [Fact]
        public async Task PrinterSettingsAreSetAndReadBack()
        {
            using (var standIn = new StandIn())
            {
                var settings = standIn.Device.GetPrinterSettings();
                // The model set here is read back through the awaitable form. The printer status
                // test later sets Disabled through the same setter.
                settings.Model = ModelType.RexodRx831;
                standIn.Device.SetPrinterSettings(settings);
                Assert.Equal(ModelType.RexodRx831, (await standIn.Device.GetPrinterSettingsAsync()).Model);

                settings.Paper = PaperType.Paper57;
                await standIn.Device.SetPrinterSettingsAsync(settings);
                Assert.Equal(PaperType.Paper57, standIn.Device.GetPrinterSettings().Paper);
            }
        }

        [Fact]
        public async Task FactoryNumberIsSetAndRead()
        {
            using (var standIn = new StandIn())
            {
                // SetSerialId writes the number that GetFactoryId reads back. Each value is ten
                // digits with leading zeros, which must survive as text.
                standIn.Device.SetSerialId("0000000042");
                Assert.Equal("0000000042", await standIn.Device.GetFactoryIdAsync());
                await standIn.Device.SetSerialIdAsync("0000000043");
                Assert.Equal("0000000043", standIn.Device.GetFactoryId());
            }
        }

        [Fact]
        public async Task RegistrationIsReadBackAndChangedByReRegistration()
        {
            using (var standIn = new StandIn())
            {
                var device = standIn.Device;
                var settings = RulesTests.ValidRegistration();
                // On top of the valid registration, patent tax, commission agent, internet mode,
                // marked goods mode and an owner email are switched on, so the read-back can be
                // checked flag by flag against flags left off.
                settings.Taxes.Patent = true;
                settings.Agent.CommissionAgent = true;
                settings.OperationMode.Internet = true;
                settings.OperationMode.MarkedGoodsSales = true;
                settings.OwnerEmail = "shop@example.test";
                device.Register(settings);

                // GetRegistrationSettings takes the factory number, read here from the register
                // itself. The later awaitable read passes the literal 0000000001 instead.
                var back = device.GetRegistrationSettings(device.GetFactoryId());
                Assert.True(back.IsValid(RegistrationValidationType.Main, out _));
                Assert.Equal(("ООО Ромашка", "0000000001016870", "shop@example.test"), (back.Owner, back.RegistrationId, back.OwnerEmail));
                // The expected General true and SimplifiedIncome false come from the base
                // settings, while Patent comes back true as set above.
                Assert.Equal((true, false, true), (back.Taxes.General, back.Taxes.SimplifiedIncome, back.Taxes.Patent));
                Assert.Equal((true, false), (back.Agent.CommissionAgent, back.Agent.Agent));
                Assert.Equal((true, true, false), (back.OperationMode.Internet, back.OperationMode.MarkedGoodsSales, back.OperationMode.Offline));
                // A second first registration is refused once the storage is fiscal.
                Assert.Throws<Exception>(() => device.Register(settings));

                // Re-registration reuses the object that was read back: it changes the owner and
                // marks the owner-renamed reason. The registration number stays the same
                // afterwards.
                back.Owner = "ООО Лютик";
                back.ReRegistrationReason.OwnerRenamed = true;
                await device.RegisterAsync(back);

                var changed = await device.GetRegistrationSettingsAsync("0000000001");
                Assert.Equal(("ООО Лютик", "0000000001016870"), (changed.Owner, changed.RegistrationId));
                // Worked: a fresh storage reports 30 registrations left (see
                // FiscalStorageStateIsRead). The first registration and this re-registration use
                // two, leaving 28.
                Assert.Equal(28, device.GetFiscalStorageSettings().Validity.RegistrationsLeft);
            }
        }

        [Fact]
        public async Task FiscalStorageStateIsRead()
        {
            using (var standIn = new StandIn())
            {
                // A fresh storage is testing-only, ready to register, has no open shift, has no
                // alerts and has 30 registrations left. After one registration it reports active.
                var storage = standIn.Device.GetFiscalStorageSettings();
                Assert.True(storage.IsTestingOnly);
                Assert.Equal((FiscalStorageState.ReadyToRegister, false, true, 30),
                    (storage.State, storage.IsShiftOpened, storage.Alerts.Ok, storage.Validity.RegistrationsLeft));

                standIn.Device.Register(RulesTests.ValidRegistration());
                Assert.True((await standIn.Device.GetFiscalStorageSettingsAsync()).IsActive);
            }
        }

        [Fact]
        public async Task StorageIsClosedOnlyWithTheShiftClosedAndResetToReady()
        {
            using (var standIn = new StandIn())
            {
                var device = standIn.Device;
                device.Register(RulesTests.ValidRegistration());
                device.OpenShift();
                // Finalizing is refused while a shift is open.
                Assert.Throws<Exception>(() => device.FinalizeStorage());

                device.CloseShift();
                // Once the shift is closed, the awaitable finalize succeeds and the state becomes
                // PostFiscal.
                await device.FinalizeStorageAsync();
                Assert.Equal(FiscalStorageState.PostFiscal, device.GetFiscalStorageSettings().State);

                // ResetStorage brings the state back to ReadyToRegister, and a second reset in
                // that state must not throw.
                device.ResetStorage();
                Assert.Equal(FiscalStorageState.ReadyToRegister, device.GetFiscalStorageSettings().State);
                await device.ResetStorageAsync();
            }
        }

        [Fact]
        public async Task PrinterStatusIsZeroOrAHardwareError()
        {
            using (var standIn = new StandIn())
            {
                var device = standIn.Device;
                // A working printer gives status 0 in both forms.
                Assert.Equal(0, device.GetPrinterStatusCode());
                Assert.Equal(0, await device.GetPrinterStatusCodeAsync());

                var settings = device.GetPrinterSettings();
                // With the model set to Disabled, the status read throws instead of returning. The
                // message carries hardware code 1 and its description, so a nonzero hardware code
                // surfaces as an Exception and not as a return value.
                settings.Model = ModelType.Disabled;
                device.SetPrinterSettings(settings);
                var error = Assert.Throws<Exception>(() => device.GetPrinterStatusCode());
                Assert.Equal("ККТ ответила ненулевым кодом ошибки оборудования: 1 (Принтер не подключен)", error.Message);
                await Assert.ThrowsAsync<Exception>(() => device.GetPrinterStatusCodeAsync());
            }
        }

        [Fact]
        public async Task LastDocumentIsPrinted()
        {
            using (var standIn = new StandIn())
            {
                // The last document is printed by both forms, with only completion checked.
                standIn.Device.PrintLastDocument();
                await standIn.Device.PrintLastDocumentAsync();
            }
        }

        [Fact]
        public async Task RegisterRestarts()
        {
            using (var standIn = new StandIn())
            {
                // Both restarts must complete, so the register is still answering after the first
                // one.
                standIn.Device.Restart();
                await standIn.Device.RestartAsync();
            }
        }

        [Fact]
        public void DocumentStateIsRead()
        {
            using (var standIn = new StandIn())
            {
                // Only the blocking form is checked: a fresh register has no document open.
                Assert.False(standIn.Device.IsDocumentOpened());
            }
        }

        [Fact]
        public async Task FirmwareVersionIsRead()
        {
            using (var standIn = new StandIn())
            {
                // Both forms must report the same firmware version.
                Assert.Equal("1.0.0", standIn.Device.GetFirmwareInfo().Version);
                Assert.Equal("1.0.0", (await standIn.Device.GetFirmwareInfoAsync()).Version);
            }
        }

        [Fact]
        public async Task FirmwareUpdateStarts()
        {
            using (var standIn = new StandIn())
            {
                // Starting an update only has to return without an exception in both forms.
                standIn.Device.UpdateFirmware();
                await standIn.Device.UpdateFirmwareAsync();
            }
        }

        [Fact]
        public async Task AMissingReplyEndsInATimeout()
        {
            // Port 0 lets the operating system pick a free port, which is then read back from
            // LocalEndpoint to build the path.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var options = new ConnectionOptions { Path = $"127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}", ResponseTimeout = 200 };
                using (var device = new Device(options))
                {
                    // Open succeeds because the listener backlog completes the TCP connection even
                    // though nothing calls Accept. No bytes ever come back, so both forms of
                    // GetDateTime must end in TimeoutException instead of waiting for good.
                    device.Open();
                    Assert.Throws<TimeoutException>(() => device.GetDateTime());
                    await Assert.ThrowsAsync<TimeoutException>(() => device.GetDateTimeAsync());
                }
            }
            finally
            {
                // Stopping in finally frees the port even when an assertion fails.
                listener.Stop();
            }
        }

        [Fact]
        public async Task ClockIsReadThroughASerialPort()
        {
            // socat connects to the port reported by the server's Port property.
            using (var server = new StandInServer(0))
            {
                var link = Path.Combine(Path.GetTempPath(), $"kkt-{Guid.NewGuid():N}");
                // socat creates a pseudo terminal, links it at a unique temp path and relays its
                // bytes to the server over TCP. raw and echo=0 keep the terminal from altering or
                // echoing the bytes, and the test needs socat on the PATH.
                using (var socat = Process.Start("socat", $"PTY,link={link},raw,echo=0 TCP:127.0.0.1:{server.Port}"))
                {
                    try
                    {
                        // The loop waits at most 100 × 50 ms = 5 seconds for the link to appear.
                        // If the link never shows up, the loop simply ends and the test goes on.
                        for (var i = 0; i < 100 && !File.Exists(link); i++)
                            Thread.Sleep(50);

                        // Type Serial makes Device open the link path as a serial port, so the
                        // same clock read travels through the pseudo terminal.
                        using (var device = new Device(new ConnectionOptions { Type = ConnectionType.Serial, Path = link }))
                        {
                            device.Open();
                            Assert.InRange((device.GetDateTime() - DateTime.Now).TotalSeconds, -5, 5);
                            Assert.InRange((await device.GetDateTimeAsync() - DateTime.Now).TotalSeconds, -5, 5);
                        }
                    }
                    finally
                    {
                        // Kill in finally ends socat even when an assertion fails, before the
                        // using disposes the Process object.
                        socat.Kill();
                    }
                }
            }
        }
    }
}
