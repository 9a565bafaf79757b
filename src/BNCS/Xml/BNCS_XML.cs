using System.Xml.Serialization;
using System.Collections.Generic;
using System.IO;
using System;
using System.Linq;
using System.Xml;
using System.Text.RegularExpressions;

/// <summary>
/// A collection of methods and classes for reading the BNCS configuration XML
/// The main methods are:
///  1) BNCSXmlConfigParameterSource.GetDeviceId(...)
/// and 2) BNCSXmlConfigParameterSource.GetDeviceParameter(...)
/// 
/// The other methods and classes support these, deserializing the
/// config xml files into classes that we can parse.
/// 
/// </summary>

namespace GarlaTix.BNCS.Xml
{
    /// <summary>
    /// Every folder is rebuilt from CC_ROOT and CC_SYSTEM on each call, so a change to either
    /// variable takes effect at once.
    /// </summary>
    public static class BNCSXmlTools
    {
        /// <summary>
        /// Returns the BNCS Config folder as defined by %CC_ROOT% and %CC_SYSTEM%
        /// </summary>
        /// <returns></returns>
        public static string GetConfigFolder()
        {
            return string.Format(@"{0}\config", GetBncsSystemFolder());
        }


        /// <summary>
        /// Returns the BNCS Panels folder as defined by %CC_ROOT% and %CC_SYSTEM%
        /// </summary>
        /// <returns></returns>
        public static string GetPanelsFolder()
        {
            return string.Format(@"{0}\panels", GetBncsSystemFolder());
        }

        /// <summary>
        /// Returns the BNCS Log folder as defined by %CC_ROOT% and %CC_SYSTEM%
        /// </summary>
        /// <returns></returns>
        public static string GetLogFolder()
        {
            return string.Format(@"{0}\logs", GetBncsSystemFolder());
        }

        /// <summary>
        /// Returns the BNCS Data folder as defined by %CC_ROOT% and %CC_SYSTEM%
        /// </summary>
        /// <returns></returns>
        public static string GetDataFolder()
        {
            return string.Format(@"{0}\data", GetBncsSystemFolder());
        }

        /// <summary>
        /// Returns the BNCS Windows Bin folder as defined by %CC_ROOT% and %CC_SYSTEM%
        /// </summary>
        /// <returns></returns>
        public static string GetWindowsBinFolder()
        {
            return string.Format(@"{0}\windows\bin", GetBncsSystemFolder());
        }

        /// <summary>
        /// Returns the BNCS Windows Lib folder as defined by %CC_ROOT% and %CC_SYSTEM%
        /// </summary>
        /// <returns></returns>
        public static string GetWindowsLibFolder()
        {
            return string.Format(@"{0}\windows\lib", GetBncsSystemFolder());
        }

        /// <summary>
        /// Returns the location of the system/(PC server) folder as defined by %CC_ROOT% and %CC_SYSTEM%.
        /// All BNCS user folders can be found under here.
        /// </summary>
        /// <returns></returns>
        public static string GetBncsSystemFolder()
        {
            // An unset variable adds an empty string, so with both unset the result is a single
            // backslash.
            return Environment.GetEnvironmentVariable("CC_ROOT") + @"\" + Environment.GetEnvironmentVariable("CC_SYSTEM");
        }

        /// <summary>
        /// Reads the BNCS Config Instance configuration and returns an BNCSConfigInstances object containing it's contents.
        /// </summary>
        /// <returns></returns>
        public static BNCSConfigInstances GetInstances()
        {
            // Instances file name
            string instancesFileName = GetConfigFolder() + @"\instances.xml";

            // Create a serializer
            XmlSerializer serializer = new XmlSerializer(typeof(BNCSConfigInstances));

            // Read the instances.xml file
            BNCSConfigInstances output;
            // A missing file throws FileNotFoundException here, and malformed XML throws
            // InvalidOperationException from Deserialize. The parameter source constructor relies
            // on these two types.
            using (TextReader reader = new StreamReader(instancesFileName))
            {
                output = (BNCSConfigInstances)serializer.Deserialize(reader);
                reader.Close();
            }

            // Return it
            return output;
        }

        /// <summary>
        /// Uses regular expressions to convert & validate the provided 'device=123,offset=456' string into 
        /// a device and offset number.<br></br>
        /// If successful, returns true and populates the 'deviceId' and 'offset' out parameters. <br></br>
        /// If unsuccessful, returns false and zeros the out parameters.
        /// </summary>
        /// <param name="instanceRef">The device/offset string in the format: 'device=123,offset=456'</param>
        /// <param name="deviceId">[out] The device id</param>
        /// <param name="offset">[out] The device offset</param>
        /// <returns>True if the 'ref' string is valid, false otherwise</returns>
        public static bool ConvertRefToDevice(string instanceRef, out uint deviceId, out uint offset)
        {
            // REGEX for parsing the 'ref' parameter
            // Format: device=988,offset=0
            Regex regex = new Regex("^device=([0-9]{1,3}),offset=([0-9]{1,4})$");
            // Anchored pattern: device takes 1-3 digits (0-999) and offset takes 1-4 digits
            // (0-9999). Spaces, extra fields or a different order fail, e.g.
            // "device=988,offset=12" gives 988 and 12. A null ref throws ArgumentNullException.
            Match match = regex.Match(instanceRef);
            if (match.Success)
            {
                // The digit limits keep both values well inside uint, so these conversions cannot
                // overflow. Leading zeros are accepted, e.g. "007" gives 7.
                deviceId = Convert.ToUInt32(match.Groups[1].ToString());
                offset = Convert.ToUInt32(match.Groups[2].ToString());
                return true;
            }

            // Out parameters must be assigned on every path, so a failed parse reports zeros.
            deviceId = 0;
            offset = 0;
            return false;
        }

        /// <summary>
        /// Reads/serialies a device type with the provided name. Acceptable examples 'encoder.4000cp'
        /// </summary>
        /// <param name="devicetype">The devicetype to read</param>
        /// <returns></returns>
        public static BNCSConfigDeviceType GetDevicetype(string devicetype)
        {
            // The name is used verbatim as a file name, e.g. "encoder.4000cp" reads
            // "config\devicetypes\encoder.4000cp.xml". It throws the same exceptions as
            // GetInstances.
            string deviceTypeFileName = GetConfigFolder() + @"\devicetypes\" + devicetype + ".xml";


            // Create a serializer
            XmlSerializer serializer = new XmlSerializer(typeof(BNCSConfigDeviceType));

            // Read the device type file

            BNCSConfigDeviceType output;
            using (TextReader reader = new StreamReader(deviceTypeFileName))
            {
                output = (BNCSConfigDeviceType)serializer.Deserialize(reader);
                reader.Close();
            }

            // Return it
            return output;
        }

        /// <summary>
        /// Saves the provided devicetype configuration to 'config/devicetypes/[deviceType.Name].xml'
        /// </summary>
        /// <param name="deviceType">The BNCSConfigDeviceType to save</param>
        public static void SaveDeviceType(BNCSConfigDeviceType deviceType)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(BNCSConfigDeviceType));
            // The file name comes from deviceType.Name and any existing file is overwritten. A
            // type loaded under another file name is saved to a new file.
            using (TextWriter writer = new StreamWriter(GetConfigFolder() + @"\devicetypes\" + deviceType.Name + ".xml", false))
            {
                serializer.Serialize(writer, deviceType);
            }
        }

        /// <summary>
        /// Returns a bncsUI_XML object from an XML file
        /// </summary>
        /// <param name="path">The XML file to load and convert</param>
        /// <returns>BncsUI_XML bncsui xml containing xml</returns>
        public static BncsUI_XML GetBncsUI(string path)
        {
            // Create a serializer
            XmlSerializer serializer = new XmlSerializer(typeof(BncsUI_XML));

            // Read the xml file
            BncsUI_XML output;
            using (TextReader reader = new StreamReader(path))
            {
                output = (BncsUI_XML)serializer.Deserialize(reader);
                reader.Close();
            }
            // Return it
            return output;
        }

        /// <summary>
        /// Create a usable format instead of html-encoded values
        /// </summary>
        /// <param name="s">String containing escaped text</param>
        /// <returns></returns>
        public static string UnescapeXml(string s)
        {
            string unxml = s;
            if (!string.IsNullOrEmpty(unxml))
            {
                // "&amp;" must be replaced last. Otherwise "&amp;lt;" would become "<" instead of
                // the literal text "&lt;". Null or empty input is returned as given.
                unxml = unxml.Replace("&apos;", "'");
                unxml = unxml.Replace("&quot;", "\"");
                unxml = unxml.Replace("&gt;", ">");
                unxml = unxml.Replace("&lt;", "<");
                unxml = unxml.Replace("&amp;", "&");
            }
            return unxml;
        }
    }

    /// <summary>
    /// Used to extract instance/parameter IDs from the BNCS Config XML (instances.xml + device types)
    /// </summary>
    public class BNCSXmlConfigParameterSource
    {
        /// <summary>
        /// This is read once in the constructor. Later edits to instances.xml are only seen by a
        /// new object.
        /// </summary>
        private BNCSConfigInstances instances;

        /// <summary>
        /// Sets up the class to extract instance and parameter IDs from the BNCS Config XML (instances.xml + device types)
        /// </summary>
        public BNCSXmlConfigParameterSource()
        {
            // Only a missing file and invalid XML are wrapped, with the cause kept. Other
            // failures such as a missing folder or denied access propagate unchanged.
            try
            {
                this.instances = BNCSXmlTools.GetInstances();
            }
            catch (FileNotFoundException ex)
            {
                throw new BncsXmlParseException("File instances.xml not found", ex);
            }
            catch (InvalidOperationException ex)
            {
                throw new BncsXmlParseException("Invalid XML in instances.xml", ex);
            }
        }

        /// <summary>
        /// Calculates the device type, device ID and offset for a given BNCS Control System Instance
        /// name.<br></br>
        /// e.g. 'BNYHDENCODER01' instance returns 'encoder.4000cp', deviceID=980, offset=0
        /// </summary>
        /// <param name="instance">The BNCS Instance name e.g. 'BNYHDENCODER01'</param>
        /// <param name="deviceType">[out] The device type associate with the instance</param>
        /// <param name="deviceId">[out] The device ID of the instance</param>
        /// <param name="offset">[out] The device offset</param>
        public void GetDeviceId(string instance, out string deviceType, out uint deviceId, out uint offset)
        {
            // Find the device type, id and offset for the instance
            BNCSConfigInstance bncsInstance = instances.Instances.FirstOrDefault(ins => string.Equals(ins.ID, instance, StringComparison.CurrentCultureIgnoreCase));
            // Instance names match case-insensitively using the current culture. With duplicate
            // IDs the first in file order wins.
            if (bncsInstance == null)
            {
                throw new BncsXmlParseException("Instance '" + instance + "' was not found in instances.xml");
            }

            // Pass it back
            deviceType = bncsInstance.Type;
            // deviceType is already set when the ref check fails, but the exception means the
            // caller never sees it.
            if (!BNCSXmlTools.ConvertRefToDevice(bncsInstance.Ref, out deviceId, out offset))
            {
                throw new BncsXmlParseException("Instances.xml 'ref' parameter must be in the form: 'device=980,offset=0'");
            }
        }

        /// <summary>
        /// Calculates the device type, device ID, offset and alt id for a given BNCS Control System Instance
        /// name. Used with EW NMS drivers.<br></br>
        /// e.g. 'BNYHDENCODER01' instance returns 'encoder.4000cp', deviceID=980, offset=0, alt_id
        /// </summary>
        /// <param name="instance">The BNCS Instance name e.g. 'BNYHDENCODER01'</param>
        /// <param name="deviceType">[out] The device type associate with the instance</param>
        /// <param name="deviceId">[out] The device ID of the instance</param>
        /// <param name="offset">[out] The device offset</param>
        /// <param name="altId">[out] The alternative ID of the instance</param>
        public void GetDeviceAltId(string instance, out string deviceType, out uint deviceId, out uint offset, out string altId)
        {
            // Find the device type, id and offset for the instance
            BNCSConfigInstance bncsInstance = instances.Instances.FirstOrDefault(ins => string.Equals(ins.ID, instance, StringComparison.CurrentCultureIgnoreCase));
            if (bncsInstance == null)
            {
                throw new BncsXmlParseException("Instance '" + instance + "' was not found in instances.xml");
            }

            // Pass it back
            deviceType = bncsInstance.Type;
            // altId is null when the instance has no alt_id attribute.
            altId = bncsInstance.Alt_ID;
            if (!BNCSXmlTools.ConvertRefToDevice(bncsInstance.Ref, out deviceId, out offset))
            {
                throw new BncsXmlParseException("Instances.xml 'ref' parameter must be in the form: 'device=980,offset=0'");
            }
        }

        /// <summary>
        /// Calculates the device ID and position a given instance parameter name.<br></br>
        /// e.g. 'BNYHDENCODER01','activeKey' returns deviceID = 987, slot = 1
        /// </summary>
        /// <param name="instance">The BNCS Instance name e.g. 'BNYHDENCODER01'</param>
        /// <param name="deviceId">[out] The device id of the instance</param>
        /// <param name="slot">[out] The slot number of the parameter</param>
        public void GetDeviceParameter(string instance, string parameter, out uint deviceId, out uint slot)
        {
            // The instance offset is only used to shift the parameter slot and is not returned.
            uint instanceOffset;
            string deviceType;

            // Get the device config from the provided instance id
            GetDeviceId(instance, out deviceType, out deviceId, out instanceOffset);

            // Read the device config for that device
            BNCSConfigDeviceType devicetypeConfig;
            try
            {
                // The device type file is read again on every call. Nothing is cached between
                // calls.
                devicetypeConfig = BNCSXmlTools.GetDevicetype(deviceType);
            }
            catch (FileNotFoundException ex)
            {
                throw new BncsXmlParseException("Device Type file '" + deviceType + "' not found", ex);
            }
            catch (InvalidOperationException ex)
            {
                throw new BncsXmlParseException("Invalid XML in device type for '" + deviceType + "'", ex);
            }

            // Lookup the parameter frop the device config
            BNCSConfigDeviceTypeParam parameterConfig = devicetypeConfig.Parameters.FirstOrDefault(dtpx => string.Equals(parameter, dtpx.Name, StringComparison.CurrentCultureIgnoreCase));
            // Parameters live in a HashSet with no custom equality, so its order is not
            // guaranteed. If two params share a name, either one may be matched.
            if (parameterConfig == null)
            {
                throw new BncsXmlParseException("Device type parameter '" + parameter + "' was not found in device type definition '" + deviceType + "'");
            }

            // The parameter slot is relative to the instance, e.g. offset 40 and param slot 3 give
            // slot 43. Slotspacing is not applied here.
            slot = instanceOffset + parameterConfig.Slot;
        }

        /// <summary>
        /// Resolves an instance name defined in a group attribute of a composite instance
        /// </summary>
        /// <param name="parentInstance">The composite parent whose group will be resolved</param>
        /// <param name="group">The name of the group whose instance should be returned</param>
        public void GetGroupFromCompositeInstance(string parentInstance, string group, out string instance)
        {
            BNCSConfigInstance parentBncsInstance = instances.Instances.FirstOrDefault(ins => string.Equals(ins.ID, parentInstance, StringComparison.CurrentCultureIgnoreCase));
            // Composite and group lookups use the same case-insensitive, first-match rule as
            // GetDeviceId.
            if (parentBncsInstance == null)
            {
                throw new BncsXmlParseException("Instance '" + parentInstance + "' was not found in instances.xml");
            }
            else if (parentBncsInstance.CompositeGroups.Count() == 0)
            {
                // A parent with no <group> elements keeps the empty initial list, so this check
                // catches it without a null test.
                throw new BncsXmlParseException("No composite sub-instances defined for instance '" + parentInstance + "'");
            }

            BNCSConfigInstanceGroup groupFromXml = parentBncsInstance.CompositeGroups.FirstOrDefault(g => string.Equals(group, g.ID, StringComparison.CurrentCultureIgnoreCase));
            if (groupFromXml == null)
            {
                throw new BncsXmlParseException("Group '" + group + "' is not a subInstance of instance '" + parentInstance + "'");
            }

            instance = groupFromXml.Instance;
        }
    }

    /// XML Configurationdefinition - instances.xml structure
    /// Classes to hdl XML Coded instance <--> Device Configs
    //-----------------------------------------------------
    // BNCS instances xml root tag
    [XmlRoot("instances")]
    public class BNCSConfigInstances
    {
        // Element <instance>
        [XmlElement("instance")]
        public List<BNCSConfigInstance> Instances
        {
            // The list starts empty, so a file with no <instance> elements gives an empty list
            // rather than null.
            get;
            set;
        } = new List<BNCSConfigInstance>();
    }

    // BNCS instances config xml
    public class BNCSConfigInstance
    {
        // Attribute: composite
        [XmlAttribute("composite")]
        public string Composite
        {
            get;
            set;
        }

        // Attribute: id
        [XmlAttribute("id")]
        public string ID
        {
            get;
            set;
        }

        // Attribute: type
        [XmlAttribute("type")]
        public string Type
        {
            get;
            set;
        }

        // Attribute: location
        [XmlAttribute("location")]
        public string Location
        {
            get;
            set;
        }

        // Attribute: ref
        [XmlAttribute("ref")]
        public string Ref
        {
            get;
            set;
        }

        // Attribute: alt_id
        [XmlAttribute("alt_id")]
        public string Alt_ID
        {
            get;
            set;
        }

        // Element: group
        [XmlElement("group")]
        public List<BNCSConfigInstanceGroup> CompositeGroups
        {
            get;
            set;
        } = new List<BNCSConfigInstanceGroup>();
    }

    // BNCS instance group SubSet configuration
    public class BNCSConfigInstanceGroup
    {
        // Attribute: id
        [XmlAttribute("id")]
        public string ID
        {
            get;
            set;
        }

        // Attribute: instance
        [XmlAttribute("instance")]
        public string Instance
        {
            get;
            set;
        }
    }

    // Device type config xml
    [XmlRoot("device_description")]
    public class BNCSConfigDeviceType
    {
        // Attribute: devicetype name
        [XmlAttribute("name")]
        public string Name
        {
            get;
            set;
        }

        // Attribute: Slotspacing
        [XmlAttribute("slotspacing")]
        public uint Slotspacing
        {
            // An absent slotspacing attribute deserialises as 0. A non-numeric value makes the
            // whole load fail.
            get;
            set;
        }

        // Element <param>
        [XmlElement("param")]
        public HashSet<BNCSConfigDeviceTypeParam> Parameters
        {
            get;
            set;
        } = new HashSet<BNCSConfigDeviceTypeParam>();
    }

    // Device type's parameter config
    public class BNCSConfigDeviceTypeParam
    {
        // Attribute: name
        [XmlAttribute("name")]
        public string Name
        {
            get;
            set;
        }

        // Attribute: Class
        [XmlAttribute("class")]
        public string Class
        {
            get;
            set;
        }

        // Attribute: Subclass
        [XmlAttribute("subclass")]
        public string Subclass
        {
            get;
            set;
        }

        // Attribute: Style
        [XmlAttribute("style")]
        public string Style
        {
            get;
            set;
        }

        // Attribute: Access
        [XmlAttribute("access")]
        public string Access
        {
            get;
            set;
        }

        // Attribute: Template
        [XmlAttribute("template")]
        public string Template
        {
            get;
            set;
        }

        // Attribute: Slot
        [XmlAttribute("slot")]
        public uint Slot
        {
            // An absent slot attribute means 0. Text that is not an unsigned integer fails the
            // whole device type load.
            get;
            set;
        }

        // Element: State
        [XmlElement("state")]
        public List<BNCSConfigDeviceTypeParamState> States
        {
            get;
            set;
        } = new List<BNCSConfigDeviceTypeParamState>();

        // Element: String
        [XmlElement("string")]
        public List<BNCSConfigDeviceTypeParamString> Strings
        {
            get;
            set;
        } = new List<BNCSConfigDeviceTypeParamString>();

        // Element: Value
        [XmlElement("value")]
        public List<BNCSConfigDeviceTypeParamValue> Values
        {
            get;
            set;
        } = new List<BNCSConfigDeviceTypeParamValue>();

        // Element: Text
        [XmlElement("text")]
        public List<BNCSConfigDeviceTypeParamText> Texts
        {
            get;
            set;
        } = new List<BNCSConfigDeviceTypeParamText>();

        // Element: Display
        [XmlElement("display")]
        public List<BNCSConfigDeviceTypeParamDisplay> Displays
        {
            get;
            set;
        } = new List<BNCSConfigDeviceTypeParamDisplay>();

        // Element: BNCS_NMS (Elnfinity)
        [XmlElement("bncs_nms")]
        public List<BNCSConfigDeviceTypeParamBNCS_NMS> BNCS_NMSs
        {
            get;
            set;
        } = new List<BNCSConfigDeviceTypeParamBNCS_NMS>();
    }

    // Devuce type param State
    public class BNCSConfigDeviceTypeParamState
    {
        // Attribute: caption
        [XmlAttribute("caption")]
        public string Caption
        {
            get;
            set;
        }

        // Attribute: value
        [XmlAttribute("value")]
        public string Value
        {
            get;
            set;
        }

        // Attribute: style
        [XmlAttribute("style")]
        public string Style
        {
            get;
            set;
        }

        // Attribute: msg
        [XmlAttribute("msg")]
        public string Msg
        {
            get;
            set;
        }
    }

    // Device Type param string
    public class BNCSConfigDeviceTypeParamString
    {
        // Attribute: case
        [XmlAttribute("case")]
        public string Case
        {
            get;
            set;
        }

        // Attribute: maxlength
        [XmlAttribute("maxlength")]
        public string MaxLength
        {
            get;
            set;
        }
    }

    // Device Type param's value
    public class BNCSConfigDeviceTypeParamValue
    {
        // Attribute: defaultValue
        [XmlAttribute("defaultvalue")]
        public string DefaultValue
        {
            get;
            set;
        }

        // Attribute: min
        [XmlAttribute("min")]
        public string Min
        {
            get;
            set;
        }

        // Attribute: step
        [XmlAttribute("step")]
        public string Step
        {
            get;
            set;
        }

        // Attribute: max
        [XmlAttribute("max")]
        public string Max
        {
            get;
            set;
        }

        // Attribute: bigstep
        [XmlAttribute("bigstep")]
        public string BigStep
        {
            get;
            set;
        }
    }

    // Device Type param Text
    public class BNCSConfigDeviceTypeParamText
    {
        // Attribute: value
        [XmlAttribute("value")]
        public string Value
        {
            get;
            set;
        }
    }

    // Device Type param Display
    public class BNCSConfigDeviceTypeParamDisplay
    {
        // Attribute: inoffset
        [XmlAttribute("inoffset")]
        public string InOffset
        {
            get;
            set;
        }

        // Attribute: units
        [XmlAttribute("units")]
        public string Units
        {
            get;
            set;
        }

        // Attribute: outoffset
        [XmlAttribute("outoffset")]
        public string OutOffset
        {
            get;
            set;
        }

        // Attribute: dp
        [XmlAttribute("dp")]
        public string DecimalPoints
        {
            get;
            set;
        }

        // Attribute: Multiplier
        [XmlAttribute("multiplier")]
        public string Multiplier
        {
            get;
            set;
        }
    }

    // Device Type param BNCS_NMS
    public class BNCSConfigDeviceTypeParamBNCS_NMS
    {
        // Attribute: type
        [XmlAttribute("type")]
        public string Type
        {
            get;
            set;
        }

        // Attribute: oid
        [XmlAttribute("oid")]
        public string Oid
        {
            get;
            set;
        }

        // Attribute: set_oid
        [XmlAttribute("set_oid")]
        public string SetOid
        {
            get;
            set;
        }

        // Attribute: xml_page
        [XmlAttribute("xml_page")]
        public string XmlPage
        {
            get;
            set;
        }

        // Attribute: xml_param
        [XmlAttribute("xml_param")]
        public string XmlParam
        {
            get;
            set;
        }

        // Attribute: xml_param_parent
        [XmlAttribute("xml_param_parent")]
        public string XmlParamParent
        {
            get;
            set;
        }

        // Attribute: xml_set_page
        [XmlAttribute("xml_set_page")]
        public string XmlSetPage
        {
            get;
            set;
        }

        // Attribute: xml_set_param
        [XmlAttribute("xml_set_param")]
        public string XmlSetParam
        {
            get;
            set;
        }

        // Attribute: pend_cfg_class
        [XmlAttribute("pend_cfg_class")]
        public string PendingConfigClass
        {
            get;
            set;
        }

        // Attribute: tile_mode
        [XmlAttribute("tile_mode")]
        public string TileMode
        {
            get;
            set;
        }

        // Attribute: poll_solo
        [XmlAttribute("poll_solo")]
        public bool PollSolo
        {
            // An absent poll_solo attribute means false. Values other than the XML boolean forms
            // fail the load.
            get;
            set;
        }

        // Element: trap
        [XmlElement("trap")]
        public List<BNCSConfigDeviceTypeParamBNCS_NMSTrap> Traps
        {
            get;
            set;
        } = new List<BNCSConfigDeviceTypeParamBNCS_NMSTrap>();

        // Element: get
        [XmlElement("get")]
        public List<BNCSConfigDeviceTypeParamBNCS_NMSGet> Gets
        {
            get;
            set;
        } = new List<BNCSConfigDeviceTypeParamBNCS_NMSGet>();

        // Element: trap_event
        [XmlElement("trap_event")]
        public List<BNCSConfigDeviceTypeParamBNCS_NMSTrapEvent> TrapEvents
        {
            get;
            set;
        } = new List<BNCSConfigDeviceTypeParamBNCS_NMSTrapEvent>();
    }

    // Device Type BNCS_NMS trap
    public class BNCSConfigDeviceTypeParamBNCS_NMSTrap
    {
        // Attribute: key
        [XmlAttribute("key")]
        public string Key
        {
            get;
            set;
        }
    }

    // Device Type BNCS_NMS get
    public class BNCSConfigDeviceTypeParamBNCS_NMSGet
    {
        // Attribute: name
        [XmlAttribute("name")]
        public string Name
        {
            get;
            set;
        }
    }

    // Device Type BNCS_NMS traps event list
    public class BNCSConfigDeviceTypeParamBNCS_NMSTrapEvent
    {
        // Attribute: event
        [XmlAttribute("event")]
        public string TrapEvent
        {
            get;
            set;
        }

        // Attribute: action
        [XmlAttribute("action")]
        public string TrapAction
        {
            get;
            set;
        }

        // Attribute: clear_value
        [XmlAttribute("clear_value")]
        public string ClearValue
        {
            get;
            set;
        }

        // Attribute: alarm_value
        [XmlAttribute("alarm_value")]
        public string AlarmValue
        {
            get;
            set;
        }
    }

    /// <summary>
    ///  Defines the XML Container that is parsed by any control set.
    /// </summary>
    [XmlRoot("control_set")]
    public class BncsUI_XML
    {
        // Element: Control Set
        [XmlElement("container")]
        public BncsUI_XML_Container Container;

        // Element: Connection Set
        [XmlElement("connections")]
        public BncsUI_XML_Connections Connections;
    }

    // GUI Containers
    public class BncsUI_XML_Container : BncsUI_XML_BaseAttributes
    {
        // Attribute: style (Dialog or panel)
        [XmlAttribute("style")]
        public string Style
        {
            get;
            set;
        }

        // Attribute: type (dialog or panel id)
        [XmlAttribute("type")]
        public string Type
        {
            get;
            set;
        }

        // Element: control
        [XmlElement("control")]
        public List<BncsUI_XML_Control> Controls;

        // Any attribute allowed
        [XmlAnyAttribute]
        public XmlAttribute[] Attributes;
    }

    // Gui controls
    public class BncsUI_XML_Control : BncsUI_XML_BaseAttributes
    {
        // Attribute: class
        [XmlAttribute("class")]
        public string Class
        {
            get;
            set;
        }
        // Allows any setting to be retrieved by name
        // e.g. GetSetting("iconName") returns "iconSW_Watch" for
        // <control class="toggleButton" name="btnDriver" x="594" y="33" w="36" h="19">
        // <setting value="iconName=iconSW_Watch"/>
        // <setting value="template=stateText.css"/>
        // </control>
        public string GetSetting(string settingName)
        {
            // Only a setting written exactly as "name=value" is found. The name match ignores
            // case.
            BncsUI_XML_ControlSetting setting = LookupSetting(settingName);
            if (setting != null)
            {
                // Splits on the first '=' only, so the value keeps its own '=',
                // e.g. "template=a=b" yields "a=b".
                string[] values = setting.Value.Split(new[] { '=' }, 2);
                if (values.Length >= 2)
                {
                    return values[1];
                }
                return null;
            }

            return null;
        }

        public void SetSetting(string settingName, string settingValue)
        {
            BncsUI_XML_ControlSetting setting = LookupSetting(settingName);
            if (setting != null)
            {
                // The whole value is rewritten, so the stored name takes the caller's casing.
                setting.Value = settingName + "=" + settingValue;
            }
            else
            {
                Settings.Add(new BncsUI_XML_ControlSetting { Value = settingName + "=" + settingValue });
            }
        }

        private BncsUI_XML_ControlSetting LookupSetting(string settingName)
        {
            // The '=' is part of the prefix, so "icon" does not match "iconName=..." A setting
            // with a null value throws here.
            return Settings.FirstOrDefault(x => x.Value.StartsWith(settingName + "=", StringComparison.CurrentCultureIgnoreCase));
        }

        // Element: class control setting
        [XmlElement("setting")]
        public List<BncsUI_XML_ControlSetting> Settings;
    }

    // Class gui control setting only has one attribute: value
    public class BncsUI_XML_ControlSetting
    {
        // Attribute: value
        [XmlAttribute("value")]
        public string Value
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Connection Configuration
    /// IN:  'sender': BNCS.[instanceName].event.[eventName]
    //       'receiver': BNCS.[instanceName].eventTALLIES.OWNERS.00
    /// IN:  'sender': BNCS.[instanceName].[pageName].event.[eventName] 
    //       'receiver':BNCS.[instanceName].[pageName].[paramName]
    /// OUT: 'sender': Element-Name[Value]
    //       'receiver': BNCS.[instanceName].[pageName].[paramName]
    /// OUT: 'sender': callMethod["Update"]
    //       'receiver': BNCS.[instanceName].['catagory:paramName']
    /// OUT: 'sender': callNMSInstMethod["UpdateValues",'tallyCamera1,tallyCamera2,tallyCamera3']
    //       'receiver': BNCSNMS.[instanceName].['tallyCamera1,tallyCamera2,tallyCamera3']
    /// </summary>
    public class BncsUI_XML_Connections
    {
        // Element: connection (have to have at least one as of this time)
        [XmlElement("connection")]
        public List<BncsUI_XML_Connection> Connections;
    }

    // Connection attributes (sends a message or calls a method)
    public class BncsUI_XML_Connection
    {
        // Attribute: sender
        [XmlAttribute("sender")]
        public string Sender
        {
            get;
            set;
        }

        // Attribute: receiver
        [XmlAttribute("receiver")]
        public string Receiver
        {
            get;
            set;
        }

        // Attribute: event
        [XmlAttribute("event")]
        public string Event
        {
            get;
            set;
        }

        // Attribute: command
        [XmlAttribute("command")]
        public string Command
        {
            get;
            set;
        }

        // Attribute: name
        [XmlAttribute("name")]
        public string Name
        {
            get;
            set;
        }
    }

    // Reusable class for Controls and Containers
    public abstract class BncsUI_XML_BaseAttributes
    {
        // Attribute: name
        [XmlAttribute("name")]
        public string Name
        {
            get;
            set;
        }

        // Attribute: x
        [XmlAttribute("x")]
        public int X
        {
            // Position and size are integers. An absent attribute gives 0, and a non-integer value
            // fails the load.
            get;
            set;
        }

        // Attribute: y
        [XmlAttribute("y")]
        public int Y
        {
            get;
            set;
        }

        // Attribute: w
        [XmlAttribute("w")]
        public int W
        {
            get;
            set;
        }
        // Attribute: h
        [XmlAttribute("h")]
        public int H
        {
            get;
            set;
        }
    }
}
