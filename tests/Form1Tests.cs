/*
 * Drives the form through its controls while an environment variable sends registry access into a
 * temporary folder. In that folder, keys are folders and each value is a file holding its
 * four-byte type ahead of its data.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace vJoyConf.Tests
{
	public class Form1Tests
	{
		private static readonly string DevicesKey = Path.Combine("HKEY_LOCAL_MACHINE", "SYSTEM", "CurrentControlSet", "services", "vjoy", "Parameters");

		/// <summary>
		/// Points both stand-ins at a new, empty registry folder.
		/// </summary>
		private static string NewRegistry()
		{
			// A random name gives each test its own empty registry.
			string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Environment.SetEnvironmentVariable("VJOYCONF_REGISTRY", folder);
			return folder;
		}

		private static string StatusOf(Form1 form, int device)
		{
			// Setting a different value fires ValueChanged, which rewrites the status for the
			// chosen device.
			form.device.Value = device;
			return form.status.Text;
		}

		[Fact]
		public void StartShowsDriverVersionAndDeviceStatus()
		{
			NewRegistry();
			Module1.refresh_vjoy_specific(1);
			using (Form1 form = new Form1())
			{
				Assert.Equal("Driver version: 100", form.version.Text);
				Assert.Equal("Device 1: Missing", form.status.Text);
			}
		}

		[Fact]
		public void ApplyStoresEachDescriptorAndRemoveDeletesOnlyItsDevice()
		{
			string registry = NewRegistry();
			using (Form1 form = new Form1())
			{
				// PerformClick raises Click only on a control that can be selected, which needs
				// the form shown.
				form.Show();
				form.buttons.Value = 12;
				form.axes[0].Checked = form.axes[1].Checked = true;
				form.povHats.Value = 2;
				form.directional.Checked = true;
				form.apply.PerformClick();
				form.device.Value = 2;
				form.buttons.Value = 128;
				form.axes[0].Checked = form.axes[1].Checked = false;
				form.axes[5].Checked = form.axes[6].Checked = true;
				form.povHats.Value = 1;
				form.continuous.Checked = true;
				form.apply.PerformClick();

				// Device 1 has X and Y, giving mask 0x03, plus two directional hats. Device 2 has
				// Rz and Slider at indexes 5 and 6, giving 0x20 | 0x40 = 0x60, plus one continuous
				// hat.
				byte[][] descriptors = { DescriptorTests.Describe(12, 0x03, 0, 2, 1), DescriptorTests.Describe(128, 0x60, 1, 0, 2) };
				for (int i = 0; i < 2; i++)
				{
					string key = Path.Combine(registry, DevicesKey, "Device0" + (i + 1));
					Assert.Equal(new byte[] { 3, 0, 0, 0 }.Concat(descriptors[i]), File.ReadAllBytes(Path.Combine(key, "HidReportDescriptor")));
					Assert.Equal(new byte[] { 4, 0, 0, 0 }.Concat(BitConverter.GetBytes(descriptors[i].Length)), File.ReadAllBytes(Path.Combine(key, "HidReportDescriptorSize")));
					Assert.Equal(string.Format("Device {0}: Free", i + 1), StatusOf(form, i + 1));
				}

				// The last loop pass left device 2 selected, so only its key is removed.
				form.remove.PerformClick();
				Assert.False(Directory.Exists(Path.Combine(registry, DevicesKey, "Device02")));
				Assert.Equal("Device 2: Missing", form.status.Text);
				Assert.Equal("Device 1: Free", StatusOf(form, 1));
			}
		}
	}
}
