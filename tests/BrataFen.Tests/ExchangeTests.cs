/*
 * One test a job of the data operator and marking operator exchange, the key renewal and the
 * firmware transfer, run through Device against the stand-in register, with the error paths that
 * these jobs rest on.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BrataFen.Commands;
using BrataFen.Models.Types;
using Xunit;

namespace BrataFen.Tests
{
    /// <summary>
    /// Each test builds its own StandIn, so the exchange queues start fresh every time.
    /// </summary>
    public class ExchangeTests
    {
        /// <summary>
        /// An operator's receipt that passes the length check: bytes 24 and 25 hold its length
        /// less 30.
        /// </summary>
        private static byte[] Receipt(int length)
        {
            // Worked: for length 74 the stored value is 44, so byte 24 is 44 and byte 25 is 0. For
            // 302 it is 272, giving 16 and 1, low byte first. The array needs at least 26 bytes
            // for these writes.
            var receipt = new byte[length];
            receipt[24] = (byte)(length - 30);
            receipt[25] = (byte)((length - 30) >> 8);
            return receipt;
        }

        [Fact]
        public async Task ShiftDocumentIsReadForTheDataOperatorAndConfirmed()
        {
            using (var standIn = new StandIn())
            {
                var device = standIn.Device;
                device.Register(RulesTests.ValidRegistration());
                device.OpenShift();

                // After registration and a shift opening, two documents wait for the data
                // operator, the first numbered 1 and dated within five seconds of now.
                var state = device.GetDataOperatorExchangeState();
                Assert.Equal((2, 1), (state.Count, state.FirstDocumentNumber));
                Assert.InRange((DateTime.Now - state.FirstDocumentDateTime).TotalSeconds, -5, 5);

                // Documents come oldest first: the registration report numbered 1, then the shift
                // opening numbered 2. Only a confirmation moves the queue on, as
                // FirstDocumentNumber turning 2 and Count reaching 0 show.
                var registration = device.ReadDataOperatorMessage();
                Assert.True(registration.Length > 200);
                Assert.StartsWith("Отчет о регистрации;1;", Encoding.UTF8.GetString(registration));
                // The two receipt sizes, 74 and 302, make the high length byte 0 and then 1.
                device.SendDataOperatorConfirmation(Receipt(74));

                var shift = await device.ReadDataOperatorMessageAsync();
                Assert.StartsWith("Открытие смены;2;", Encoding.UTF8.GetString(shift));
                Assert.Equal(2, (await device.GetDataOperatorExchangeStateAsync()).FirstDocumentNumber);
                await device.SendDataOperatorConfirmationAsync(Receipt(302));
                Assert.Equal(0, device.GetDataOperatorExchangeState().Count);
            }
        }

        [Fact]
        public async Task NoticeIsReadForTheMarkingOperatorAndConfirmed()
        {
            using (var standIn = new StandIn())
            {
                var device = standIn.Device;
                // A fresh register, with no registration made, already has one notice numbered 1
                // waiting for the marking operator.
                var state = await device.GetMarkingOperatorStateAsync();
                Assert.Equal((1, 1), (state.Count, state.FirstNoticeNumber));

                var notice = device.ReadMarkingOperatorMessage();
                Assert.True(notice.Length > 200);
                // Reading does not consume the notice: both forms return the same bytes, and only
                // the confirmation clears it.
                Assert.Equal(notice, await device.ReadMarkingOperatorMessageAsync());

                await device.SendMarkingOperatorConfirmationAsync(Receipt(74));
                Assert.Equal(0, device.GetMarkingOperatorState().Count);
                // With nothing waiting, a receipt and a read are refused by the register.
                Assert.Contains("Нет запрошенных данных", Assert.Throws<Exception>(() => device.SendMarkingOperatorConfirmation(Receipt(74))).Message);
                Assert.Throws<Exception>(() => device.ReadMarkingOperatorMessage());
            }
        }

        [Fact]
        public async Task MarkingKeysAreRenewedInTwoRounds()
        {
            using (var standIn = new StandIn())
            {
                var device = standIn.Device;
                // Renewal starts as Needed.
                Assert.Equal(MarkingKeysRenewalStatus.Needed, device.GetMarkingKeysRenewalStatus());

                // The renewal endpoint must match MarkingKeysUpdateEndPoint from the data operator
                // settings, and the awaitable form must agree on the port.
                var endPoint = device.GetMarkingKeysRenewalEndPoint();
                var settings = device.GetDataOperatorSettings();
                Assert.Equal((settings.MarkingKeysUpdateEndPoint.Host, settings.MarkingKeysUpdateEndPoint.Port), (endPoint.Host, endPoint.Port));
                Assert.Equal(endPoint.Port, (await device.GetMarkingKeysRenewalEndPointAsync()).Port);

                Assert.NotEmpty(device.GetMarkingKeysRenewalRequest());
                // Two rounds: the first confirmation returns false and a new request can be read
                // again, then the second returns true and the status turns NotNeeded.
                Assert.False(device.SendMarkingKeysRenewalConfirmation(new byte[] { 1, 2, 3 }));
                Assert.NotEmpty(device.GetMarkingKeysRenewalRequest());
                Assert.True(await device.SendMarkingKeysRenewalConfirmationAsync(new byte[] { 4, 5, 6 }));

                Assert.Equal(MarkingKeysRenewalStatus.NotNeeded, await device.GetMarkingKeysRenewalStatusAsync());
            }
        }

        [Fact]
        public async Task FirmwareIsUploadedWithProgressAndDownloadedBack()
        {
            var path = Path.GetTempFileName();
            try
            {
                // Each byte is i*7 cut to a byte, so a misplaced or dropped chunk would change the
                // downloaded copy.
                var image = Enumerable.Range(0, 600).Select(i => (byte)(i * 7)).ToArray();
                File.WriteAllBytes(path, image);
                using (var standIn = new StandIn())
                {
                    var device = standIn.Device;
                    var progress = new System.Collections.Generic.List<double>();
                    device.UploadFile(path, 1, progress.Add);
                    // Progress comes per chunk as a percentage. The values 42.7, 85.3 and 100 fit
                    // chunks of 256 bytes: 256/600, 512/600 and 600/600.
                    Assert.Equal(new[] { 42.7, 85.3, 100.0 }, progress.Select(x => Math.Round(x, 1)));
                    Assert.Equal(image, device.DownloadFirmware(600));

                    // Changing the last byte and uploading again shows that the second upload
                    // replaces the first, and that a null progress callback is accepted.
                    image[599] = 1;
                    File.WriteAllBytes(path, image);
                    await device.UploadFileAsync(path, 2, null);
                    Assert.Equal(image, await device.DownloadFirmwareAsync(600));
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public async Task BadReceiptsAndEmptyAnswersAreRefusedBeforeAnythingIsSent()
        {
            using (var standIn = new StandIn())
            {
                var device = standIn.Device;
                var receipt = Receipt(74);
                // Bumping byte 24 stores 45 against the real 74 − 30 = 44, so both operators
                // refuse the receipt with a message naming the operator. Empty arrays are refused
                // as well.
                receipt[24]++;
                Assert.Equal("Несовпадение длины квитанции от ОИСМ", Assert.Throws<Exception>(() => device.SendMarkingOperatorConfirmation(receipt)).Message);
                Assert.Equal("Несовпадение длины квитанции от ОФД", (await Assert.ThrowsAsync<Exception>(() => device.SendDataOperatorConfirmationAsync(receipt))).Message);
                Assert.Throws<Exception>(() => device.SendDataOperatorConfirmation(new byte[0]));
                Assert.Throws<Exception>(() => device.SendMarkingKeysRenewalConfirmation(new byte[0]));

                // Nothing went to the register, so the next request still gets its own reply.
                Assert.Equal(1, device.GetMarkingOperatorState().Count);
                Assert.Equal(MarkingKeysRenewalStatus.Needed, device.GetMarkingKeysRenewalStatus());
            }
        }
    }
}
