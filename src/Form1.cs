/*
 * Builds a virtual joystick's HID report descriptor from the chosen button count, axes and POV
 * hats through native calls, writes it and its size under the selected device's registry key, then
 * asks the driver to refresh that device. Remove deletes that key and refreshes the same way. Both
 * actions, like any change of the device number, end by reading the device's status back into the
 * bottom label.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace vJoyConf
{
	/// <summary>
	/// The program's one window: sets up a virtual joystick device, stores its report descriptor in
	/// the driver's registry parameters and has the driver reload it.
	/// </summary>
	internal class Form1 : Form
	{
		/// <summary>
		/// The axes in the order CreateHidReportDesc reads them.
		/// </summary>
		private static readonly string[] AxisNames = { "X", "Y", "Z", "Rx", "Ry", "Rz", "Slider", "Dial" };

		internal readonly NumericUpDown device = new NumericUpDown { Minimum = 1, Maximum = 16, Width = 60 };
		internal readonly NumericUpDown buttons = new NumericUpDown { Maximum = 128, Width = 60 };
		internal readonly CheckBox[] axes = new CheckBox[8];
		internal readonly NumericUpDown povHats = new NumericUpDown { Maximum = 4, Width = 60 };
		internal readonly RadioButton continuous = new RadioButton { Text = "Continuous", Checked = true, AutoSize = true };
		internal readonly RadioButton directional = new RadioButton { Text = "Directional", AutoSize = true };
		internal readonly Button apply = new Button { Text = "Apply" };
		internal readonly Button remove = new Button { Text = "Remove" };
		internal readonly Label version = new Label { AutoSize = true };
		internal readonly Label status = new Label { AutoSize = true };

		internal Form1()
		{
			Text = "vJoyConf";
			ClientSize = new Size(400, 265);
			Place(new Label { Text = "Device:", AutoSize = true }, 12, 14);
			Place(device, 110, 12);
			Place(new Label { Text = "Buttons:", AutoSize = true }, 12, 46);
			Place(buttons, 110, 44);
			for (int i = 0; i < 8; i++)
			{
				axes[i] = new CheckBox { Text = AxisNames[i], AutoSize = true };
				// Four check boxes per row, 95 pixels apart, with the second row 28 pixels lower;
				// for example Ry, index 5, lands at 107, 106.
				Place(axes[i], 12 + 95 * (i % 4), 78 + 28 * (i / 4));
			}
			Place(new Label { Text = "POV hats:", AutoSize = true }, 12, 144);
			Place(povHats, 110, 142);
			Place(continuous, 185, 142);
			Place(directional, 290, 142);
			Place(apply, 12, 180);
			Place(remove, 100, 180);
			Place(version, 12, 218);
			Place(status, 12, 240);
			version.Text = string.Format("Driver version: {0:X}", Module1.GetvJoyVersion());
			device.ValueChanged += (sender, e) => ShowStatus();
			apply.Click += (sender, e) => Apply();
			remove.Click += (sender, e) => Remove();
			ShowStatus();
		}

		private void Place(Control control, int x, int y)
		{
			control.Location = new Point(x, y);
			Controls.Add(control);
		}

		private uint DeviceId
		{
			get { return (uint)device.Value; }
		}

		private unsafe static HKEY__* LocalMachine
		{
			// Going through int makes the value sign-extend when it becomes a 64-bit pointer,
			// which is the form the predefined registry handles take.
			get { return (HKEY__*)unchecked((int)0x80000002); }
		}

		/// <summary>
		/// The device's key in the driver service's parameters, below HKEY_LOCAL_MACHINE.
		/// </summary>
		private string KeyPath
		{
			// The number is padded to two digits, so device 3 uses Device03.
			get { return string.Format(@"SYSTEM\CurrentControlSet\services\vjoy\Parameters\Device{0:00}", DeviceId); }
		}

		private void ShowStatus()
		{
			status.Text = string.Format("Device {0}: {1}", DeviceId, Module1.GetVJDStatus(DeviceId));
		}

		private unsafe void Apply()
		{
			bool[] reported = Array.ConvertAll(axes, axis => axis.Checked);
			int hats = (int)povHats.Value;
			void* data;
			int size;
			HKEY__* key;
			fixed (bool* axesData = reported)
			{
				// The bool array stays pinned while the native builder reads it. The checked radio
				// button's hat type gets the hat count and the other type gets zero. The
				// descriptor's length in bytes is returned.
				size = Module1.CreateHidReportDesc(&data, (uint)buttons.Value, axesData, continuous.Checked ? hats : 0, directional.Checked ? hats : 0, (byte)DeviceId);
			}
			fixed (char* path = KeyPath, descriptorName = "HidReportDescriptor", sizeName = "HidReportDescriptorSize")
			{
				Module1.RegCreateKeyW(LocalMachine, path, &key);
				// REG_BINARY and REG_DWORD
				Module1.RegSetValueExW(key, descriptorName, 0, 3, (byte*)data, (uint)size);
				// The size is written as four bytes read straight from the int's address.
				Module1.RegSetValueExW(key, sizeName, 0, 4, (byte*)&size, 4);
			}
			// The key is closed and the buffer freed only after both values are written, because
			// the writes use them.
			Module1.RegCloseKey(key);
			Module1.free(data);
			// The driver reloads only this device's settings, and the status is then read again.
			Module1.refresh_vjoy_specific((ushort)DeviceId);
			ShowStatus();
		}

		private unsafe void Remove()
		{
			HKEY__* key;
			fixed (char* path = KeyPath)
			{
				// KEY_READ
				if (Module1.RegOpenKeyExW(LocalMachine, path, 0, 0x20019, &key) != 0)
				{
					// A failed open is reported as the device not being set up, and nothing is
					// deleted or refreshed.
					MessageBox.Show(this, string.Format("Device {0} is not set up.", DeviceId), Text);
					return;
				}
				// The key is opened only to test that it exists, and its handle is closed before
				// the key is deleted.
				Module1.RegCloseKey(key);
				Module1.RegDeleteKeyW(LocalMachine, path);
			}
			Module1.refresh_vjoy_specific((ushort)DeviceId);
			ShowStatus();
		}
	}
}
