using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Management;
using System.Text.RegularExpressions;
using System.Diagnostics;

namespace Belrovio.Secure
{
    /// <summary>
    /// Handle application licensing. Create license keys, compare license keys, etc.
    /// </summary>
    public class License
    {
        /// <summary>
        /// Creates an instance of the License class.
        /// </summary>
        public License(uint productID, DateTime expirationDate, uint value)
        {
            SerialNumber = string.Empty;
            ExpirationDate = expirationDate;
            Dongle = string.Empty;
            Value = value;

            // The code has been designed to tolerate gaps and small differences between machines
            // (perhaps due to BIOS upgrades etc).  Hence, a fingerprint may not be complete.
            const int serialNumberLength = 8;
            string fingerPrint = GetFingerPrint(GetBaseBoardId(), serialNumberLength);
            if (fingerPrint.Length < serialNumberLength)
            {
                fingerPrint += GetFingerPrint(GetBiosId(), serialNumberLength - fingerPrint.Length);
                if (fingerPrint.Length < serialNumberLength)
                {
                    fingerPrint += GetFingerPrint(GetDiskId(), serialNumberLength - fingerPrint.Length);
                    if (fingerPrint.Length < serialNumberLength)
                    {
                        return;
                    }
                }
            }

            fingerPrint = fingerPrint.ToUpper();
            SerialNumber = productID.ToString("X2") + fingerPrint;
        }

		/// <summary>
		/// Create a license key for a specific user.
		/// </summary>
		internal static string CreateKey(string serialNumber, string dongle, DateTime expirationDate, uint value)
		{
			// Create key
			TripleDESCrypto tDES = new TripleDESCrypto(key);
			return tDES.EncryptData(Encode(serialNumber, dongle, expirationDate, value));
		}

        /// <summary>
        /// Adds a license code.
        /// </summary>
        /// <param name="licenseKey">A license code.</param>
        public bool WriteKey(string licenseKey)
        {
            if (!IsValid || string.IsNullOrEmpty(licenseKey))
                return false;

            try
            {
                TripleDESCrypto tDES = new TripleDESCrypto(key);
                string decryptedKey = tDES.DecryptData(licenseKey);
                return Decode(decryptedKey);
            }
            catch (Exception e)
            {
                Trace.WriteLine("Failed to apply license code.\n" + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads the user's existing license key. Useful for verifying that the user supplied key is valid.
        /// </summary>
        public string ReadKey()
        {
            if (IsValid)
            {
				TripleDESCrypto tDES = new TripleDESCrypto(key);
				return tDES.EncryptData(Encode(SerialNumber, Dongle, ExpirationDate, Value));
            }
            return string.Empty;
        }

        private static string Encode(string serialNumber, string dongle, DateTime expiration, uint count)
        {
            // Encode key
            string licenseKey = !string.IsNullOrEmpty(dongle)
									? serialNumber.Substring(0, 2) + "##" + dongle + "#"
									: serialNumber;
            licenseKey += expiration.Ticks.ToString("X16");
			licenseKey += count.ToString("X8");
			return licenseKey;
        }

        private bool Decode(string licenseCode)
        {
			// The encoded string may be in one of two forms...
			if (licenseCode.Substring(2, 2) == "##" && licenseCode.Length >= 30)
			{
				string serialNumber = licenseCode.Substring(0, 2);
				if (serialNumber == SerialNumber.Substring(0, 2))
				{
					Dongle = licenseCode.Substring(4, licenseCode.Length - 29);
					// In this case, the existing fingerprint (SerialNumber property) remains as it is.

					// Determine expiration date
					long ticks = Convert.ToInt64(licenseCode.Substring(licenseCode.Length - 24, 16), 16);
					ExpirationDate = new DateTime(ticks);
					// Extract count
					Value = Convert.ToUInt32(licenseCode.Substring(licenseCode.Length - 8), 16);
					return true;
				}
			}
			else if (licenseCode.Length == 34)
			{
				// Without dongle, the key starts with the full serial number (product ID + 8 chars fingerprint)
                string serialNumber = licenseCode.Substring(0, 8 + 2);
				if (serialNumber == SerialNumber)
				{
                    Dongle = string.Empty;
					// Determine expiration date
					long ticks = Convert.ToInt64(licenseCode.Substring(10, 16), 16);
					ExpirationDate = new DateTime(ticks);
					// Extract count
					Value = Convert.ToUInt32(licenseCode.Substring(26), 16);
					return true;
				}
            }
            return false;
        }

        /// <summary>
        /// Detects if the license key is valid.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return !string.IsNullOrEmpty(SerialNumber);
            }
        }

        /// <summary>
        /// Gets the serial number of the currently running app.
        /// </summary>
        public string SerialNumber { get; private set; }

        /// <summary>
        /// Gets the license expiration date.
        /// </summary>
        public DateTime ExpirationDate
        {
            get;
            private set;
        }
		
        /// <summary>
        /// Gets the dongle ID associated with the license.
        /// </summary>
        public string Dongle
        {
            get;
            private set;
        }

        /// <summary>
        /// Query the license
        /// </summary>
        public uint Value
        {
			get;
			private set;
		}
			
		private static string GetNetworkAdapterAddress()
        {
            NetworkInterface adapter = NetworkInterface.GetAllNetworkInterfaces()
                .OrderBy(nif => nif.Id)
                .FirstOrDefault(nif => nif.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                    && (nif.Name.Contains("LAN") || nif.Name.ToLower().Contains("local area")));
            if (adapter == null)
            {
                return null;
            }
            return adapter.GetPhysicalAddress().ToString();
        }

        private static string GetBiosId()
        {
            string biosId = null;
            try
            {
                var searcher = new ManagementObjectSearcher("Select * From Win32_BIOS");
                foreach (ManagementObject result in searcher.Get())
                {
                    if (biosId != null)
                        return null;

                    biosId = result["SerialNumber"].ToString();
                }
            }
            catch (Exception)
            {
            }
            return biosId;
        }

        private static string GetBaseBoardId()
        {
            string baseBoardId = null;
            try
            {
                var searcher = new ManagementObjectSearcher("Select * From Win32_BaseBoard");
                foreach (ManagementObject result in searcher.Get())
                {
                    if (baseBoardId != null)
                        return null;

                    baseBoardId = result["SerialNumber"].ToString();
                }
            }
            catch (Exception)
            {
            }
            return baseBoardId;
        }

        private static string GetDiskId()
        {
            string diskId = null;
            try
            {
                string root = Environment.GetFolderPath(Environment.SpecialFolder.System).Substring(0, 2);
                using (ManagementObject disk = new ManagementObject(@"Win32_LogicalDisk.DeviceId='" + root + "'"))
                {
                    disk.Get();
                    diskId = disk["VolumeSerialNumber"].ToString();
                }
            }
            catch (Exception)
            {
            }
            return diskId;
        }

        private static string GetFingerPrint(string value, int length)
        {
            if (value == null || value.ToLower().Contains("not applicable"))
            {
                return string.Empty;
            }
            value = RemoveSpecialCharacters(value);
            length = Math.Min(length, value.Length);
            return value.Substring(value.Length - length, length);
        }

        private static string RemoveSpecialCharacters(string value)
        {
            return Regex.Replace(value, @"[^a-zA-Z0-9]+", string.Empty, RegexOptions.Compiled);
        }

		private static readonly string key = "<LICENSE_ENCRYPTION_KEY>";

	}
}
