/*
 * xUnit tests for the Communication layer. They cover mapping type names between the client form
 * and the server form, the rule for which types count as object types, and loading server types
 * from ATADevices.dll in the startup folder. They also cover how CommandPacket is built and
 * compared, and how JavaTypeConverter wraps values into unsigned ranges.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Communication;
using Xunit;

namespace Tests
{
    public class CommunicationTests
    {
        [Fact]
        public void ClassMappingMapsNamesBothWays()
        {
            // System type names are the same on both sides.
            Assert.Equal("System.Int32", CommunicationClassMapping.GetServerClassName("System.Int32"));
            Assert.Equal("System.String[]", CommunicationClassMapping.GetClientClassName("System.String[]"));
            // Client names use the lowercase atadevices root, and some server names drop the Enums
            // level while Information stays. Arrays map by element type with the [] suffix kept.
            Assert.Equal("ATADevices.ATADeviceLocation", CommunicationClassMapping.GetServerClassName("atadevices.Enums.ATADeviceLocation"));
            Assert.Equal("ATADevices.ATAStatus[]", CommunicationClassMapping.GetServerClassName("atadevices.ATAStatus[]"));
            Assert.Equal("atadevices.Information.ATADeviceInfo", CommunicationClassMapping.GetClientClassName("ATADevices.Information.ATADeviceInfo"));
            Assert.Equal("atadevices.Enums.ATAResult[]", CommunicationClassMapping.GetClientClassName("ATADevices.ATAResult[]"));

            // A server name is no client name and the reverse; only one array level is mapped.
            Assert.Throws<CommunicationException>(() => CommunicationClassMapping.GetServerClassName("ATADevices.ATAStatus"));
            // The two lookups fail differently: the server lookup throws CommunicationException,
            // while the client lookup returns null, as it also does for a jagged array.
            Assert.Null(CommunicationClassMapping.GetClientClassName("atadevices.ATAStatus"));
            Assert.Null(CommunicationClassMapping.GetClientClassName("System.Int32[][]"));

            // Each Has check accepts only names of its own side; arrays and System names are
            // included.
            Assert.True(CommunicationClassMapping.HasClientClassName("atadevices.Enums.SCSIResult[]"));
            Assert.True(CommunicationClassMapping.HasClientClassName("System.Byte[]"));
            Assert.False(CommunicationClassMapping.HasClientClassName("ATADevices.SCSIResult"));
            Assert.True(CommunicationClassMapping.HasServerClassName("ATADevices.PortCommutation"));
            Assert.False(CommunicationClassMapping.HasServerClassName("atadevices.Enums.PortCommutation"));
        }

        [Fact]
        public void ObjectTypesAreClassesOnly()
        {
            Assert.True(CommunicationClassMapping.IsObjectType(typeof(ATADevices.ATAStatus)));
            // String is a class yet is excluded, as are value types, arrays, enums and the Enum
            // base type.
            Assert.False(CommunicationClassMapping.IsObjectType(typeof(string)));
            Assert.False(CommunicationClassMapping.IsObjectType(typeof(int)));
            Assert.False(CommunicationClassMapping.IsObjectType(typeof(ATADevices.ATAStatus[])));
            Assert.False(CommunicationClassMapping.IsObjectType(typeof(DayOfWeek)));
            Assert.False(CommunicationClassMapping.IsObjectType(typeof(Enum)));
        }

        [Fact]
        public void ServerClassComesFromATADevicesInTheStartupFolder()
        {
            // A client name goes in and the server Type comes back.
            Type type = CommunicationClassMapping.GetServerClass("atadevices.ATAStatus");
            Assert.Equal("ATADevices.ATAStatus", type.FullName);
            // Backslashes are replaced before comparing, so the test holds where the assembly path
            // uses them.
            Assert.Equal(Path.Combine(Application.StartupPath, "ATADevices.dll"), type.Assembly.Location.Replace('\\', '/'));
            // An array name yields the same Type object as its element name.
            Assert.Same(type, CommunicationClassMapping.GetServerClass("atadevices.ATAStatus[]"));
            Assert.Same(typeof(int), CommunicationClassMapping.GetServerClass("System.Int32"));
            Assert.Null(CommunicationClassMapping.GetServerClass("atadevices.Information.ATAChannelInfo"));
        }

        [Fact]
        public void CommandPacketsCompareByNameParametersAndException()
        {
            CommandPacket plain = new CommandPacket("Identify");
            CommandPacket withParameters = new CommandPacket("Identify", new object[] { 1, "x" });
            CommandPacket addressed = new CommandPacket("Identify", 1, 2, 3);
            CommandPacket full = new CommandPacket("Identify", 4, 5, 6, true, new object[] { 1, "x" });
            // The copy keeps the name and exception flag of full, but takes new indices 7, 8, 9
            // and its own parameter array.
            CommandPacket copy = new CommandPacket(full, 7, 8, 9, 1, "x");

            Assert.Equal(new object[0], plain.Parameters);
            Assert.Equal(new byte[] { 1, 2, 3 }, new[] { addressed.ControllerIndex, addressed.ChannelIndex, addressed.DeviceIndex });
            Assert.Equal("Identify", copy.CommandName);
            Assert.True(copy.IsException);
            Assert.Equal(new byte[] { 7, 8, 9 }, new[] { copy.ControllerIndex, copy.ChannelIndex, copy.DeviceIndex });

            // Equality ignores the indices, since plain equals addressed. It compares parameters
            // by value, since copy and full hold separate arrays. It also compares the exception
            // flag, which is all that separates withParameters from full.
            Assert.True(plain.Equals(addressed));
            Assert.True(copy.Equals(full));
            Assert.False(withParameters.Equals(full));
            Assert.False(withParameters.Equals(plain));
            // A single differing parameter, 2 instead of 1, breaks equality.
            Assert.False(withParameters.Equals(new CommandPacket("Identify", new object[] { 2, "x" })));
            Assert.False(plain.Equals(new CommandPacket("Reset")));
            // Null and objects of other types compare false instead of throwing.
            Assert.False(plain.Equals(null));
            Assert.False(plain.Equals("Identify"));

            Assert.Throws<ArgumentException>(() => new CommandPacket(""));
            // The cast selects the parameter-array overload, so the null reaches the parameters
            // check.
            Assert.Throws<ArgumentNullException>(() => new CommandPacket("Identify", (object[])null));
        }

        [Fact]
        public void JavaValuesWrapAround()
        {
            // Values wrap into the unsigned range: -1 becomes 2^32 - 1, 65537 = 65536 + 1 becomes
            // 1, and the string "300" becomes 300 - 256 = 44.
            Assert.Equal(4294967295u, JavaTypeConverter.ToUInt(-1));
            Assert.Equal((ushort)1, JavaTypeConverter.ToUShort(65537));
            Assert.Equal((byte)44, JavaTypeConverter.ToByte("300"));

            byte[] bytes = { 0, 127, 255 };
            // The same array comes back with its contents unchanged, so no copy is made.
            Assert.Same(bytes, JavaTypeConverter.ToBytes(bytes));
            Assert.Equal(new byte[] { 0, 127, 255 }, bytes);

            // Every converter rejects null with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => JavaTypeConverter.ToUInt(null));
            Assert.Throws<ArgumentNullException>(() => JavaTypeConverter.ToUShort(null));
            Assert.Throws<ArgumentNullException>(() => JavaTypeConverter.ToByte(null));
            Assert.Throws<ArgumentNullException>(() => JavaTypeConverter.ToBytes(null));
        }
    }
}
