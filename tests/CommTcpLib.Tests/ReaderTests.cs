using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace CommTcpLib.Tests
{
    public class ReaderTests
    {
        [Fact]
        public void TcpLinkReportsIdentity()
        {
            using var standIn = new StandIn(1);
            var api = standIn.Api;

            Assert.Equal(0, api.GetFirmwareVersion(out string version));
            Assert.Equal("V1.0.0", version);
            Assert.Equal(0, api.GetUniqueID(out string id));
            Assert.Equal("STANDIN-0001", id);
            int length = 0;
            Assert.Equal(0, api.GetUniqueIdHex(out byte[] idBytes, ref length));
            // Only the first length bytes of the returned buffer are the ID.
            Assert.Equal(Encoding.ASCII.GetBytes("STANDIN-0001"), idBytes[..length]);
            // The logged reply is the version frame: length 0x0B = 3 payload bytes + 8, command
            // 0x03, payload 01 00 00, and check 00 ^ 00 ^ 0B ^ 03 ^ 01 ^ 00 ^ 00 = 0x09.
            Assert.True(standIn.Logged("<<  AA 00 00 0B 03 01 00 00 09 0D 0A ---success"));
        }

        [Fact]
        public void SerialLinkReportsFirmwareVersion()
        {
            using var standIn = new StandIn(0);
            standIn.Device.FirmwareVersion = new byte[] { 2, 7, 1 };

            Assert.Equal(0, standIn.Api.GetFirmwareVersion(out string version));
            Assert.Equal("V2.7.1", version);
        }

        [Fact]
        public void CommandsWithoutALinkFail()
        {
            // com_mode is static, so it is set before each RFIDReader built here.
            RFIDReader.com_mode = 1;
            var api = new RFIDReader(_ => { });
            // No TcpConnect has been made yet, so the command fails with -1.
            Assert.Equal(-1, api.GetFirmwareVersion(out _));
            // Starting and stopping a listener leaves a port where nothing listens, so the connect
            // attempt returns 1.
            var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            closed.Start();
            int port = ((System.Net.IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            Assert.Equal(1, api.TcpConnect("127.0.0.1", port));
            api.CloseTcp();

            RFIDReader.com_mode = 0;
            api = new RFIDReader(_ => { });
            Assert.Equal(-1, api.OpenPort("/nonexistent/tty", 115200, 8, System.IO.Ports.Parity.None, System.IO.Ports.StopBits.One));
            // After a failed OpenPort, setters return ERR_COM and GetRfPower returns null instead
            // of a list.
            Assert.Equal(RFIDReader.ERR_COM, api.SetAddress(1));
            Assert.Null(api.GetRfPower(out _));
        }

        [Fact]
        public void SettingsReadBackAndFactoryDefaultRestoresThem()
        {
            using var standIn = new StandIn(1);
            var api = standIn.Api;
            // These starting values are kept so that the factory reset can be checked against
            // them.
            Assert.Equal(0, api.GetRegionalSet(out byte region0));
            Assert.Equal(0, api.GetHFSS(out int points0, out float[] freq0));
            Assert.Equal(0, api.GetInventoryDelayTime(out int inventory0, out int delay0));
            Assert.Equal(0, api.GetAntWorkingTime(2, out int working0));
            Assert.Equal(0, api.GetAntIdleTime(out int idle0));
            Assert.Equal(0, api.GetInventoryMode(out byte mode0));

            Assert.Equal(0, api.SetAddress(9));
            Assert.Equal(0, api.setUARTBaudRate(2));
            Assert.Equal(0, api.SetRegional(1, 3));
            Assert.Equal(0, api.SetHFSS(new[] { 902.75f, 915.25f, 927.25f }));
            Assert.Equal(0, api.SetInventoryDelayTime(1, 1000, 300));
            Assert.Equal(0, api.SetAntWorkingTime(2, 1, 700));
            Assert.Equal(0, api.SetAntIdleTime(0, 65000));
            Assert.Equal(0, api.SetInventoryMode(1, 2));

            Assert.Equal(9, standIn.Device.Address);
            Assert.Equal(0, api.GetRegionalSet(out byte region));
            Assert.Equal(3, region);
            Assert.Equal(0, api.GetHFSS(out int points, out float[] freq));
            Assert.Equal(3, points);
            Assert.Equal(new[] { 902.75f, 915.25f, 927.25f }, freq);
            Assert.Equal(0, api.GetInventoryDelayTime(out int inventory, out int delay));
            Assert.Equal((1000, 300), (inventory, delay));
            Assert.Equal(0, api.GetAntWorkingTime(2, out int working));
            Assert.Equal(700, working);
            // Working time is kept per antenna, so antenna 3 still holds its starting value.
            Assert.Equal(0, api.GetAntWorkingTime(3, out int other));
            Assert.Equal(working0, other);
            Assert.Equal(0, api.GetAntIdleTime(out int idle));
            Assert.Equal(65000, idle);
            Assert.Equal(0, api.GetInventoryMode(out byte mode));
            Assert.Equal(2, mode);

            // The factory default replaces every setting, the address included, so each read below
            // must match its starting value.
            Assert.Equal(0, api.SetFactoryDefaultSetting());
            Assert.Equal(0, standIn.Device.Address);
            Assert.Equal(0, api.GetRegionalSet(out region));
            Assert.Equal(region0, region);
            Assert.Equal(0, api.GetHFSS(out points, out freq));
            Assert.Equal(points0, points);
            Assert.Equal(freq0, freq);
            Assert.Equal(0, api.GetInventoryDelayTime(out inventory, out delay));
            Assert.Equal((inventory0, delay0), (inventory, delay));
            Assert.Equal(0, api.GetAntWorkingTime(2, out working));
            Assert.Equal(working0, working);
            Assert.Equal(0, api.GetAntIdleTime(out idle));
            Assert.Equal(idle0, idle);
            Assert.Equal(0, api.GetInventoryMode(out mode));
            Assert.Equal(mode0, mode);
            Assert.Equal(0, api.SetSoftwareReset());
        }

        [Fact]
        public void AntennasAndPowersReadBack()
        {
            using var standIn = new StandIn(1);
            var api = standIn.Api;
            byte[] chosen = null;

            Assert.Equal(0, api.SetAnt(new byte[] { 0x01, 0x05 }));
            Assert.Equal(0, api.GetAnt(ref chosen));
            // Antenna mask 0x05 comes back as one flag byte per antenna, lowest bit first, which
            // selects antennas 1 and 3.
            Assert.Equal(new byte[] { 1, 0, 1, 0, 0, 0, 0, 0 }, chosen[1..9]);
            Assert.Equal(1, chosen[9]);

            // After this saved set, the status read back with the powers is 0x02.
            Assert.Equal(0, api.SetAntennaPower(2, 20.5, 10, isSave: true));
            var powers = api.GetRfPower(out byte status);
            Assert.Equal(0x02, status);
            Assert.Equal((20.5, 10.0), (powers.Single(p => p.AntennaNumber == 2).ReadPower, powers.Single(p => p.AntennaNumber == 2).WritePower));

            // Negative and fractional powers round-trip too. Antennas 1 and 2 stay in the reply
            // but are left out of the comparison.
            var records = new List<RfPowerData> { new RfPowerData { AntennaNumber = 3, ReadPower = -7, WritePower = 21 }, new RfPowerData { AntennaNumber = 4, ReadPower = 5.25, WritePower = -0.5 } };
            Assert.Equal(0, api.SetRfPower(0x01, records));
            powers = api.GetRfPower(out status);
            Assert.Equal(0x01, status);
            Assert.Equal(new[] { (3, -7.0, 21.0), (4, 5.25, -0.5) }, powers.Where(p => p.AntennaNumber > 2).Select(p => (p.AntennaNumber, p.ReadPower, p.WritePower)));
        }

        [Fact]
        public void AntennaPowerOutOfRangeIsRefusedAndLogged()
        {
            using var standIn = new StandIn(1);
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", $"{DateTime.Now:yyyyMMdd}.log");

            // Antenna 5 lies outside 1–4 and 31 dBm is refused as a read power, so both calls
            // return -1.
            Assert.Equal(-1, standIn.Api.SetAntennaPower(5, 20, 20));
            Assert.Equal(-1, standIn.Api.SetAntennaPower(1, 31, 20));

            // The two refusals must be the last two lines of today's log, the antenna line first
            // and the read-power line second.
            string[] lines = File.ReadAllLines(log);
            Assert.Contains("[Information] 参数验证失败: 天线号无效: 5，有效范围: 1-4", lines[^2]);
            Assert.Contains("参数验证失败: 读功率无效: 31dBm", lines[^1]);
        }
    }
}
