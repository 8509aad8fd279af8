/*
 * Drives the form through its buttons and checks the ports, the parsed ship fix and the label
 * text. Test data is written to files named gps-receiver and usbl-head, and the tests expect the
 * GPS reader and the USBL object to receive it. Private USBL state and SerialPort's protected
 * event method are reached through reflection.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace NorleVik {
    public class USBLTests {
        static Form1 open(bool backwards = false) {
            Form1 form = new Form1();
            form.Show();
            // This is set before clicking Open because Form1 reads the box only when it creates
            // the USBL object. Show gives the form a handle so that Invoke works.
            form.backwardsBox.Checked = backwards;
            form.openButton.PerformClick();
            return form;
        }

        static SerialPort usblPort(Form1 form) {
            return (SerialPort)typeof(USBL).GetField("usblSerialPort", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form.usbl);
        }

        static void waitFor(Func<bool> condition) {
            // Polls at most 50 times, 100 ms apart, so for about five seconds, then asserts the
            // condition once more.
            for (int i = 0; i < 50 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        static void shipFix(string lat, string lon, string heading) {
            DateTime before = GPS.shipPosition.timeStamp;
            // HDT comes before GGA and only GGA changes timeStamp, so by the time the wait ends
            // the heading has been read too.
            File.WriteAllText("gps-receiver", "$GPHDT," + heading + ",T\r\n$GPGGA,1," + lat + "," + lon + "\r\n");
            waitFor(() => GPS.shipPosition.timeStamp != before);
        }

        [Fact]
        public void StartOpensTheWindow() {
            Thread ui = new Thread(Program.Main);
            ui.Start();
            waitFor(() => Application.OpenForms.Count == 1 && Application.OpenForms[0].Visible);
            Form form = Application.OpenForms[0];
            form.Invoke((Action)form.Close);
            // Join succeeds only if Application.Run returned after the form closed.
            Assert.True(ui.Join(5000));
        }

        [Fact]
        public void OpenHandsOnTheSettingsAndOpensBothPorts() {
            Form1 form = open(true);
            Assert.True(form.usbl.headInstalledBackwards && usblPort(form).IsOpen && GPS.gpsSerialPort.IsOpen);
            form.Close();
        }

        [Fact]
        public void ClosingTheWindowClosesThePorts() {
            Form1 form = open();
            SerialPort port = usblPort(form);
            form.Close();
            Assert.False(port.IsOpen || GPS.gpsSerialPort.IsOpen);
        }

        [Fact]
        public void ShipFixComesFromNmea() {
            Form1 form = open();
            shipFix("3330.0000,S", "07030.0000,W", "12.5");
            Assert.Equal(-33.5, GPS.shipPosition.lat, 9);
            Assert.Equal(-70.5, GPS.shipPosition.lon, 9);
            Assert.Equal(19, GPS.shipPosition.zone);
            Assert.False(GPS.shipPosition.northp);
            form.Close();
        }

        [Fact]
        public void PosSendsTheCommandAndShowsThePosition() {
            Form1 form = open();
            shipFix("5959.2397,N", "00900.0000,E", "90.0");
            form.posButton.PerformClick();
            using (StreamReader head = new StreamReader("usbl-head"))
                Assert.Equal("POS V6,4", head.ReadLine());
            Assert.Equal("Range 100.0 m  Bearing 135.0", form.rangeBearingLabel.Text);
            Assert.StartsWith("59 59.2016 N  9 0.0760 E\nE 500070.7  N 6649929.3", form.positionLabel.Text);
            // Labels use the current culture, so nb-NO gives a decimal comma. The culture is reset
            // at once so later assertions format invariantly.
            CultureInfo.CurrentCulture = new CultureInfo("nb-NO");
            form.posButton.PerformClick();
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Assert.Equal("Range 100,0 m  Bearing 140,0", form.rangeBearingLabel.Text);
            form.Close();
        }

        [Fact]
        public void PosWithTheHeadBackwardsOrNoShipFix() {
            Form1 form = open(true);
            shipFix("5959.2397,N", "00900.0000,E", "90.0");
            form.posButton.PerformClick();
            // With the head installed backwards, the bearing differs by 180 degrees from the 135.0
            // that the same fix gives in the previous test.
            Assert.Equal("Range 100.0 m  Bearing -45.0", form.rangeBearingLabel.Text);
            GPS.shipPosition = default(Geodetics.Position);
            form.posButton.PerformClick();
            // The two leading spaces are what the format gives for null latString and lonString,
            // which concatenate as empty, and easting and northing are zero.
            Assert.StartsWith("  \nE 0.0  N 0.0", form.positionLabel.Text);
            form.Close();
        }

        [Fact]
        public void HeadReplyIsCollectedUntilItsNewline() {
            Form1 form = open();
            SerialPort port = usblPort(form);
            Action dataReceived = () => {
                waitFor(() => port.BytesToRead > 0);
                // DataReceived is raised by hand once the bytes have arrived, so the handler runs
                // on this thread before the assertions.
                typeof(SerialPort).GetMethod("OnDataReceived", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(SerialDataReceivedEventArgs) }, null)
                    .Invoke(port, new object[] { null });
            };
            File.WriteAllText("usbl-head", "ERR\r\n");
            dataReceived();
            File.WriteAllText("usbl-head", "POS V6,4 R12.0");
            dataReceived();
            // A reply that lacks its newline must not update the label yet.
            Assert.Equal("", form.rangeBearingLabel.Text);
            File.WriteAllText("usbl-head", "\r\n");
            dataReceived();
            Assert.Equal("Range NaN m  Bearing NaN", form.rangeBearingLabel.Text);
            form.Close();
        }
    }
}
