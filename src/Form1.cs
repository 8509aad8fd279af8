/*
 * Builds the main window: Open creates the USBL object from the ID and backwards settings and
 * opens its port and the GPS port, and POS then sends the position command. The USBL side calls
 * back through the three public methods, which marshal to the UI thread; closing the window closes
 * both ports.
 */
using System;
using System.Windows.Forms;

namespace NorleVik {
    class Form1 : Form {
        internal USBL usbl;
        internal TextBox idBox = new TextBox { Text = "42" };
        internal CheckBox backwardsBox = new CheckBox { Text = "Head installed backwards", AutoSize = true };
        internal Button openButton = new Button { Text = "Open" };
        internal Button posButton = new Button { Text = "POS", Enabled = false };
        internal Label positionLabel = new Label { AutoSize = true };
        internal Label rangeBearingLabel = new Label { AutoSize = true };

        public Form1()
        {
            Text = "NorleVik";
            openButton.Click += (s, e) => {
                // The ID text and backwards flag are read only here, so changing them later has no
                // effect until Open is clicked again.
                usbl = new USBL(this, idBox.Text, backwardsBox.Checked);
                usbl.openSerialPort();
                GPS.openSerialPort();
                posButton.Enabled = true;
            };
            posButton.Click += (s, e) => usbl.sendCommand(USBL.Commands.POS);
            FormClosed += (s, e) => {
                // usbl stays null if Open was never clicked; GPS needs no such check because
                // closeSerialPort looks at IsOpen.
                usbl?.closeSerialPort();
                GPS.closeSerialPort();
            };
            Controls.Add(new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown });
            // Controls[0] is the panel added just above, so these two statements must stay in this
            // order.
            Controls[0].Controls.AddRange(new Control[] { idBox, backwardsBox, openButton, posButton, positionLabel, rangeBearingLabel });
        }

        // Called from the serial port's thread too.
        public void setUSBLReply(bool reply) {
            if (InvokeRequired)
                Invoke((Action)(() => setUSBLReply(reply)));
            else
                posButton.Enabled = reply;
        }

        public void updateUSBLPosition(Geodetics.Position pos) {
            if (InvokeRequired)
                Invoke((Action)(() => updateUSBLPosition(pos)));
            else
                positionLabel.Text = pos.latString + "  " + pos.lonString + "\nE " + pos.easting.ToString("f1") + "  N " + pos.northing.ToString("f1")
                    + "  Z " + pos.elevation.ToString("f2") + "  " + pos.timeStamp.ToString("T");
        }

        public void updateRangeBearing(double bearing, double range) {
            if (InvokeRequired)
                Invoke((Action)(() => updateRangeBearing(bearing, range)));
            else
                rangeBearingLabel.Text = "Range " + range.ToString("f1") + " m  Bearing " + bearing.ToString("f1");
        }
    }
}
