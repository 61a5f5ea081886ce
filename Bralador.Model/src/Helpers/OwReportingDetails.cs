using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace Bralador.Model.Helpers
{
    // One equipment configuration.
    public class OwEquipmentConfiguration
    {
        /// <summary>
        /// Key used by FindConfiguration, matched without regard to case.
        /// </summary>
        public string Name;
        public double Aperture;
        public int ApertureUnit;            // index into OwReportingConfig.APERTURE_UNITS
        public double FocalRatio;
        public double Magnification;
        /// <summary>
        /// -1 means not set; the matching ...Name property then returns null.
        /// </summary>
        public int TelescopeType = -1;         // index into OwReportingConfig.TELESCOPE_TYPES
        public int Method = -1;                // index into OwReportingConfig.METHODS
        public int Timing = -1;                // index into OwReportingConfig.TIMINGS
        public int TimingDevice = -1;          // index into OwReportingConfig.TIMING_DEVICES
        public int Camera = -1;                // index into OwReportingConfig.CAMERAS
        public bool IsPermanentSite;
        public double Longitude;
        public double Latitude;
        public int Altitude;
        public int AltitudeUnit;            // index into OwReportingConfig.ALTITUDE_UNITS
        public int Datum = -1;                 // index into OwReportingConfig.DATUMS
        public string NearestTown;

        public string TelescopeTypeName { get { return OwReportingConfig.CodeName(OwReportingConfig.TELESCOPE_TYPES, TelescopeType); } }
        public string MethodName { get { return OwReportingConfig.CodeName(OwReportingConfig.METHODS, Method); } }
        public string TimingName { get { return OwReportingConfig.CodeName(OwReportingConfig.TIMINGS, Timing); } }
        public string TimingDeviceName { get { return OwReportingConfig.CodeName(OwReportingConfig.TIMING_DEVICES, TimingDevice); } }
        public string CameraName { get { return OwReportingConfig.CodeName(OwReportingConfig.CAMERAS, Camera); } }
        public string DatumName { get { return OwReportingConfig.CodeName(OwReportingConfig.DATUMS, Datum); } }
        /// <summary>
        /// Only 1 means inches. Every other ApertureUnit value reads as cm here and in ApertureCm,
        /// so 8 with unit 1 gives 20.32 cm.
        /// </summary>
        public string ApertureUnitName { get { return ApertureUnit == 1 ? "in" : "cm"; } }

        // Aperture in cm: cm straight through, inches to cm.
        public double ApertureCm { get { return ApertureUnit == 1 ? Aperture * 2.54 : Aperture; } }

        /// <summary>
        /// Only 1 means feet, as with aperture: an Altitude of 1000 with unit 1 gives 304.8 m.
        /// </summary>
        public string AltitudeUnitName { get { return AltitudeUnit == 1 ? "ft" : "m"; } }

        // Altitude in metres: m straight through, feet to m.
        public double AltitudeMetres { get { return AltitudeUnit == 1 ? Altitude * 0.3048 : Altitude; } }

        /// <summary>
        /// Uses Name so lists of configurations show their names.
        /// </summary>
        public override string ToString() { return Name; }
    }

    // The observer's reporting setup: names, contact details and the equipment configurations.
    public class OwReportingDetails
    {
        public string Observers;              // "surname, initials"
        public string Observer2;
        public bool EtAl;
        public string Email;
        public string Address1;
        public string Address2;
        public string Phone;
        public string Fax;
        /// <summary>
        /// -1 means no region; RegionName is then null.
        /// </summary>
        public int Region = -1;               // index into OwReportingConfig.REGIONS
        public bool RegionOther;
        public string Station;
        public string CurrentConfigurationName;
        public List<OwEquipmentConfiguration> Configurations = new List<OwEquipmentConfiguration>();

        /// <summary>
        /// Example: Observers "X, A", Observer2 "Y, B" and EtAl give "X, A, Y, B et al.". "et al."
        /// is added only when at least one name is present.
        /// </summary>
        public string ObserverNames()
        {
            string list = (Observers ?? string.Empty).Trim();
            string second = (Observer2 ?? string.Empty).Trim();
            if (second.Length > 0)
                list = list.Length > 0 ? list + ", " + second : second;
            if (EtAl && list.Length > 0)
                list += " et al.";
            return list;
        }

        public string RegionName { get { return OwReportingConfig.CodeName(OwReportingConfig.REGIONS, Region); } }

        /// <summary>
        /// Returns null for a null or empty name or when nothing matches. If names differ only in
        /// case, the first in the list wins.
        /// </summary>
        public OwEquipmentConfiguration FindConfiguration(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            return Configurations.FirstOrDefault(
                x => string.Equals(x.Name, name, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Looked up afresh on each read, so it is null whenever CurrentConfigurationName names no
        /// configuration in the list.
        /// </summary>
        public OwEquipmentConfiguration CurrentConfiguration { get { return FindConfiguration(CurrentConfigurationName); } }
    }

    public static class OwReportingConfig
    {
        /// <summary>
        /// Path under HKEY_CURRENT_USER used by both Read and Write.
        /// </summary>
        public const string REGISTRY_KEY = @"Software\OccultWatcher";

        // Each option is stored as a small integer; these lists map those integers to names.
        public static readonly string[] REGIONS = { "Europe", "Africa - Pat Example", "Nth America", "Sth America", "Asia - Sam Sample", "Australasia - Pat Example" };
        public static readonly string[] TELESCOPE_TYPES = { "Newtonian", "SCT including Cass and Mak", "Refractor", "Dobsonian", "binoculars", "no optical aid", "other - specify below" };
        public static readonly string[] METHODS = { "Visual, PE applied", "Visual, standard PE applied", "Visual, no PE applied", "Video with frame analysis", "Video, photo or photoelectric", "Only duration timed", "Drift scan", "Preliminary only" };
        public static readonly string[] TIMINGS = { "GPS - time inserted", "GPS - other linking", "Video + audio time signal", "Tape Recorder + time signal", "Eye-Ear + time signal", "Stopwatch", "Radio broadcast - calibrated", "other" };
        public static readonly string[] TIMING_DEVICES = { "Stopwatch", "WWV Radio Time", "Beeperbox", "GPS", "Computer NTP", "KIWI-OSD", "IOTA-VTI", "GPS-ABC", "ADVS", "Cellphone", "Other - Specify in Comments" };
        public static readonly string[] CAMERAS = { "Visual", "Photometer", "PC165-DNR", "PC164C", "PC164C-EX", "Watec 120N", "Watec 120N+", "Watec 910HX", "Watec 910BD", "Watec 902H", "Mintron 12v1C-EX", "Mallincam", "Mallincam", "CCD", "Samsung SBC-2000", "KPC-350BH", "LN-300-11673", "Flea 3-03S1 with ADVS", "Flea 3-03S3 with ADVS", "Flea 3-28S4M with ADVS", "Grasshopper Express with ADVS", "G-Star", "Other - List in Comments" };
        public static readonly string[] DATUMS = { "NAD1927", "WGS84", "EP1950", "Tokyo", "GBSN80", "Other" };

        /// <summary>
        /// Any code below 0 or past the end of the list, including the -1 default, gives null
        /// instead of throwing.
        /// </summary>
        internal static string CodeName(string[] names, int code)
        {
            return (code < 0 || code >= names.Length) ? null : names[code];
        }

        // Registry values read from HKCU\Software\OccultWatcher.
        private static readonly string[] VALUE_NAMES = {
            "OWLH_Observers", "OWLH_Email", "OWLH_Address1", "OWLH_Address2", "OWLH_Phone", "OWLH_Fax",
            "OWLH_Region", "OWLH_CurrentEquipmentSetName", "OWLH_ConfigNames", "OWLH_ConfigData",
            "Bralador_Observer2", "Bralador_EtAl", "Bralador_RegionOther", "Bralador_Station"
        };

        /// <summary>
        /// Read fetches only the names in VALUE_NAMES, while Parse and Write use these constants,
        /// so a new value must be added to both.
        /// </summary>
        public const string VALUE_OBSERVERS = "OWLH_Observers";
        public const string VALUE_EMAIL = "OWLH_Email";
        public const string VALUE_ADDRESS1 = "OWLH_Address1";
        public const string VALUE_ADDRESS2 = "OWLH_Address2";
        public const string VALUE_PHONE = "OWLH_Phone";
        public const string VALUE_FAX = "OWLH_Fax";
        public const string VALUE_REGION = "OWLH_Region";
        public const string VALUE_CURRENT_CONFIG = "OWLH_CurrentEquipmentSetName";
        public const string VALUE_CONFIG_NAMES = "OWLH_ConfigNames";     // equipment configuration names
        public const string VALUE_CONFIG_DATA = "OWLH_ConfigData";       // equipment configurations
        // Second observer, "et al.", "region: other" and station number.
        public const string VALUE_OBSERVER2 = "Bralador_Observer2";
        public const string VALUE_ET_AL = "Bralador_EtAl";
        public const string VALUE_REGION_OTHER = "Bralador_RegionOther";
        public const string VALUE_STATION = "Bralador_Station";

        // Reads the saved reporting details. Null when nothing has been saved.
        public static OwReportingDetails Read()
        {
            try
            {
                // The key is opened read-only; OpenSubKey gives null when the key does not exist.
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(REGISTRY_KEY))
                {
                    if (key == null)
                        return null;
                    // Values are stored as invariant-culture strings, so the DWORD region written
                    // by Write comes back as plain digits for Parse.
                    var values = new Dictionary<string, string>();
                    foreach (string name in VALUE_NAMES)
                    {
                        var value = key.GetValue(name);
                        if (value != null)
                            values[name] = Convert.ToString(value, CultureInfo.InvariantCulture);
                    }
                    return Parse(values);
                }
            }
            catch (Exception ex)
            {
                // Any failure is traced and returns null, the same result as when nothing has been
                // saved.
                Trace.WriteLine(ex);
                return null;
            }
        }

        // Builds the reporting details from the registry key's values by name.
        public static OwReportingDetails Parse(IDictionary<string, string> values)
        {
            Func<string, string> text = name =>
            {
                string raw;
                return values != null && values.TryGetValue(name, out raw) && raw != null ? raw : string.Empty;
            };

            var details = new OwReportingDetails
            {
                Observers = text(VALUE_OBSERVERS),
                Observer2 = text(VALUE_OBSERVER2),
                EtAl = text(VALUE_ET_AL) == "1",
                RegionOther = text(VALUE_REGION_OTHER) == "1",
                Station = text(VALUE_STATION),
                Email = text(VALUE_EMAIL),
                Address1 = text(VALUE_ADDRESS1),
                Address2 = text(VALUE_ADDRESS2),
                Phone = text(VALUE_PHONE),
                Fax = text(VALUE_FAX),
                CurrentConfigurationName = text(VALUE_CURRENT_CONFIG)
            };

            int region;
            // A non-numeric value leaves Region at -1, and so does a number outside REGIONS. With
            // six entries, "7" gives -1.
            if (int.TryParse(text(VALUE_REGION), NumberStyles.Integer, CultureInfo.InvariantCulture, out region))
                details.Region = region >= 0 && region < REGIONS.Length ? region : -1;

            details.Configurations.AddRange(ParseConfigurations(text(VALUE_CONFIG_NAMES), text(VALUE_CONFIG_DATA)));
            return details;
        }

        // "\u0002" between configurations, "\u0003" between the fields of one. A configuration
        // with fewer than 13 fields is left out. A missing 14th field (the town) is "".
        public static List<OwEquipmentConfiguration> ParseConfigurations(string configNames, string configData)
        {
            var list = new List<OwEquipmentConfiguration>();
            if (string.IsNullOrEmpty(configNames) || string.IsNullOrEmpty(configData))
                return list;

            string[] names = configNames.Split('\u0002');
            string[] data = configData.Split('\u0002');
            // Names and data are paired by position. Entries beyond the shorter of the two lists
            // are dropped.
            for (int i = 0; i < Math.Min(names.Length, data.Length); i++)
            {
                OwEquipmentConfiguration config = ParseConfiguration(names[i], data[i].Split('\u0003'));
                // Rejected configurations are skipped, so later ones move up and list positions
                // need not match stored positions.
                if (config != null)
                    list.Add(config);
            }
            return list;
        }

        private static OwEquipmentConfiguration ParseConfiguration(string name, string[] fields)
        {
            // Fewer than 13 fields means the record is rejected. Fields 13, 14 and 15 (town,
            // timing device, camera) are optional.
            if (fields.Length < 13)
                return null;

            var config = new OwEquipmentConfiguration { Name = name };   // 0 Name

            int apertureUnit, method, telescopeType, timing, altitude, altitudeUnit, datum;
            bool isPermanentSite;
            // Any field that does not parse drops the whole configuration, even if some values
            // were already written into it.
            if (!TryDouble(fields[0], out config.Aperture) ||                     // 1 dAperture
                !TryInt(fields[1], out apertureUnit) ||                           // 2 ApertureUnit
                !TryDouble(fields[2], out config.FocalRatio) ||                   // 3 dFRatio
                !TryDouble(fields[3], out config.Magnification) ||                // 4 dMag
                !TryInt(fields[4], out method) ||                                 // 5 Method
                !TryInt(fields[5], out telescopeType) ||                          // 6 TelescopeType
                !TryInt(fields[6], out timing) ||                                 // 7 Timing
                !bool.TryParse(fields[7], out isPermanentSite) ||                 // 8 IsPermanentSite
                !TryDouble(fields[8], out config.Longitude) ||                    // 9 d_Longitude
                !TryDouble(fields[9], out config.Latitude) ||                     // 10 d_Latitude
                !TryInt(fields[10], out altitude) ||                              // 11 Altitude
                !TryInt(fields[11], out altitudeUnit) ||                          // 12 AltitudeUnit
                !TryInt(fields[12], out datum))                                   // 13 Datum
                return null;

            // Out-of-range codes are pulled to the nearest valid index rather than rejected.
            // Method 12 becomes 7 (METHODS has eight entries) and -3 becomes 0, so these four
            // codes are never -1 after parsing.
            config.ApertureUnit = Math.Min(1, Math.Max(0, apertureUnit));
            config.Method = Math.Min(METHODS.Length - 1, Math.Max(0, method));
            config.TelescopeType = Math.Min(TELESCOPE_TYPES.Length - 1, Math.Max(0, telescopeType));
            config.Timing = Math.Min(TIMINGS.Length - 1, Math.Max(0, timing));
            config.IsPermanentSite = isPermanentSite;
            // A negative altitude becomes 0.
            config.Altitude = Math.Max(0, altitude);
            config.AltitudeUnit = Math.Min(1, Math.Max(0, altitudeUnit));
            config.Datum = Math.Min(DATUMS.Length - 1, Math.Max(0, datum));
            config.NearestTown = fields.Length > 13 ? fields[13] : string.Empty;

            int timingDevice;
            // A missing, unparseable or negative device code leaves -1 (not set), and a too-large
            // one is capped at the last entry. Camera below works the same way.
            if (fields.Length > 14 && TryInt(fields[14], out timingDevice) && timingDevice >= 0)
                config.TimingDevice = Math.Min(TIMING_DEVICES.Length - 1, timingDevice);
            int camera;
            if (fields.Length > 15 && TryInt(fields[15], out camera) && camera >= 0)
                config.Camera = Math.Min(CAMERAS.Length - 1, camera);

            return config;
        }

        // Saves the reporting details to the registry.
        public static bool Write(OwReportingDetails details)
        {
            try
            {
                // CreateSubKey opens the key, creating it first if needed.
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(REGISTRY_KEY))
                {
                    key.SetValue(VALUE_OBSERVERS, details.Observers ?? string.Empty);
                    key.SetValue(VALUE_OBSERVER2, details.Observer2 ?? string.Empty);
                    key.SetValue(VALUE_ET_AL, details.EtAl ? "1" : "0");
                    key.SetValue(VALUE_REGION_OTHER, details.RegionOther ? "1" : "0");
                    key.SetValue(VALUE_STATION, details.Station ?? string.Empty);
                    key.SetValue(VALUE_EMAIL, details.Email ?? string.Empty);
                    key.SetValue(VALUE_ADDRESS1, details.Address1 ?? string.Empty);
                    key.SetValue(VALUE_ADDRESS2, details.Address2 ?? string.Empty);
                    key.SetValue(VALUE_PHONE, details.Phone ?? string.Empty);
                    key.SetValue(VALUE_FAX, details.Fax ?? string.Empty);
                    // The name is stored in upper case; lookups by FindConfiguration ignore case,
                    // so it still finds its configuration.
                    key.SetValue(VALUE_CURRENT_CONFIG, (details.CurrentConfigurationName ?? string.Empty).ToUpper());
                    // Stored as a DWORD integer, unlike the other values, which are strings.
                    key.SetValue(VALUE_REGION, details.Region, Microsoft.Win32.RegistryValueKind.DWord);
                    key.SetValue(VALUE_CONFIG_NAMES, FormatConfigurationNames(details.Configurations));
                    key.SetValue(VALUE_CONFIG_DATA, FormatConfigurationData(details.Configurations));
                }
                // True only after every value has been set without an exception.
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, such as no permission on the key, is traced and reported as false.
                Trace.WriteLine(ex);
                return false;
            }
        }

        public static string FormatConfigurationNames(IEnumerable<OwEquipmentConfiguration> configurations)
        {
            // Must list configurations in the same order as FormatConfigurationData, because
            // ParseConfigurations pairs them by position.
            return string.Join("\u0002", configurations.Select(x => x.Name ?? string.Empty));
        }

        public static string FormatConfigurationData(IEnumerable<OwEquipmentConfiguration> configurations)
        {
            return string.Join("\u0002", configurations.Select(FormatConfiguration));
        }

        private static string FormatConfiguration(OwEquipmentConfiguration config)
        {
            // Field order must match ParseConfiguration's fields[0] to fields[15]. All 16 are
            // written, so a saved configuration always reads back with town, device and camera. A
            // -1 device or camera is written as "-1" and read back as not set. The booleans are
            // written as "True"/"False", which bool.TryParse accepts. Separator characters in the
            // town become spaces so they cannot shift the fields on reading.
            return string.Join("\u0003", new[]
            {
                config.Aperture.ToString(CultureInfo.InvariantCulture),
                config.ApertureUnit.ToString(CultureInfo.InvariantCulture),
                config.FocalRatio.ToString(CultureInfo.InvariantCulture),
                config.Magnification.ToString(CultureInfo.InvariantCulture),
                config.Method.ToString(CultureInfo.InvariantCulture),
                config.TelescopeType.ToString(CultureInfo.InvariantCulture),
                config.Timing.ToString(CultureInfo.InvariantCulture),
                config.IsPermanentSite.ToString(CultureInfo.InvariantCulture),
                config.Longitude.ToString(CultureInfo.InvariantCulture),
                config.Latitude.ToString(CultureInfo.InvariantCulture),
                config.Altitude.ToString(CultureInfo.InvariantCulture),
                config.AltitudeUnit.ToString(CultureInfo.InvariantCulture),
                config.Datum.ToString(CultureInfo.InvariantCulture),
                (config.NearestTown ?? string.Empty).Replace("\u0002", " ").Replace("\u0003", " "),
                config.TimingDevice.ToString(CultureInfo.InvariantCulture),
                config.Camera.ToString(CultureInfo.InvariantCulture),
            });
        }

        /// <summary>
        /// Invariant culture means '.' is always the decimal point, whatever the machine's locale,
        /// matching the invariant strings FormatConfiguration writes.
        /// </summary>
        private static bool TryDouble(string text, out double value)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Same culture rule as TryDouble, so codes written by FormatConfiguration parse back
        /// unchanged.
        /// </summary>
        private static bool TryInt(string text, out int value)
        {
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }
    }
}
