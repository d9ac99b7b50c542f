/*
 * Tests how the Database singleton keeps the printers table in step with the printers in memory,
 * using Agent.Sql to plant, delete and read rows directly. One test waits for the periodic save
 * thread, and the others call SaveDatabase or LoadDatabase themselves. The load test replaces the
 * whole table, so it stops printer processing first to keep polls from adding printers again.
 */
using System;
using System.Linq;
using System.Threading;
using BriviBex.Stubs;
using Mivolix.Encryption;
using Mivolix.REST;
using Xunit;

namespace BriviBex.Tests
{
    // J14: the printers table in MariaDB.
    [Collection("Agent")]
    public class PersistenceTests
    {
        readonly Agent m_Agent;

        public PersistenceTests(Agent agent)
        {
            m_Agent = agent;
        }

        [Fact]
        public void J14_SaveThreadUpsertsChangedPrinters()
        {
            m_Agent.UseStandardPrinters();
            PrinterStandIn p = m_Agent.Standard[1];
            Printer stored = Agent.WaitForPoll(p);
            // The row is removed first, so a row that appears later can only have come from a save
            // after the status change.
            Agent.Sql("DELETE FROM printers WHERE SerialNumber = @p0", p.SerialNumber);
            p.Asb = 0x08000000;
            try
            {
                // The save thread writes every 30 s.
                Agent.WaitUntil(() => "08000000".Equals(Agent.Sql("SELECT PrinterStatus FROM printers WHERE SerialNumber = @p0", p.SerialNumber)), 70, "the saved row");
            }
            finally
            {
                p.Asb = 0;
            }
            Assert.Equal(p.IP, Agent.Sql("SELECT IPAddress FROM printers WHERE SerialNumber = @p0", p.SerialNumber));
            Assert.Equal(stored.GeneralInfo.PrinterID, Agent.Sql("SELECT PrinterID FROM printers WHERE SerialNumber = @p0", p.SerialNumber));
            // The password column holds encrypted text, and decrypting it with PasswordKey has to
            // give back the plain password.
            Assert.Equal("mivolix", AESEncryption.Decrypt((string)Agent.Sql("SELECT LoginPassword FROM printers WHERE SerialNumber = @p0", p.SerialNumber), REST.PasswordKey));
        }

        [Fact]
        public void J14_SaveWritesEveryPrinterWhilePrintersAreAddedAndDeleted()
        {
            // Builds printers that are only stored; nothing is started at 127.0.0.97.
            Func<string, Printer> staged = serial => Printer.CreateNewPrinter(serial, "00000000", "TM-T88V", "UB-E04", "Till " + serial, "", "", "", "", "127.0.0.97", "0",
                AESEncryption.Encrypt("mivolix", REST.UserNameKey), AESEncryption.Encrypt("mivolix", REST.PasswordKey));
            // Range(10, 40) gives XJ14S10 to XJ14S49, so each serial has two characters after
            // "XJ14S". The pattern 'XJ14S__' counts exactly these 40 and leaves out "XJ14SX",
            // which has one.
            string[] serials = Enumerable.Range(10, 40).Select(i => "XJ14S" + i).ToArray();
            Agent.Sql("DELETE FROM printers WHERE SerialNumber LIKE 'XJ14S%'");
            serials.ToList().ForEach(serial => Database.Instance.AddPrinter(staged(serial)));

            Thread save = new Thread(() => Database.Instance.SaveDatabase());
            save.Start();
            // While the save runs, a printer is added and deleted over and over, so the printer
            // collection changes during the save.
            while (save.IsAlive)
            {
                Database.Instance.AddPrinter(staged("XJ14SX"));
                Database.Instance.DeletePrinter(staged("XJ14SX"));
            }
            // The save has to write all 40 staged printers even though the collection changed
            // while it ran.
            Assert.Equal(40L, Convert.ToInt64(Agent.Sql("SELECT COUNT(*) FROM printers WHERE SerialNumber LIKE 'XJ14S__'")));
            serials.ToList().ForEach(serial => Database.Instance.DeletePrinter(staged(serial)));
        }

        [Fact]
        public void J14_RowsAreLoadedAndDeletingAllPrintersEmptiesTheTable()
        {
            // No polls while the table is replaced: a polled printer that is no longer stored is
            // identified and added again as a new one, also while SetPrinters deletes them all.
            NonIntelligentPrinterProcessing.Instance.Stop();
            // Pauses after stopping processing before the table is replaced.
            Thread.Sleep(3000);
            Agent.Sql("DELETE FROM printers");
            // Values are given in the table's column order; a TM-T88VI model has to load as
            // PrinterT88VI, "08000000" as Offline and the text '1700000000' as the numeric
            // StatusTimeStamp.
            Agent.Sql("INSERT INTO printers VALUES ('XJ14', '08000000', 'TM-T88VI', 'Built-in', 'Till 9', 'Till nine', '00:26:AB:00:00:99', 'n/a', 'n/a', '127.0.0.99', '1700000000', @p0, @p1)",
                AESEncryption.Encrypt("mivolix", REST.UserNameKey), AESEncryption.Encrypt("secret", REST.PasswordKey));

            Database.Instance.LoadDatabase();

            Printer loaded = Database.Instance.GetPrinter("XJ14");
            Assert.IsType<PrinterT88VI>(loaded);
            Assert.Equal("Till 9", loaded.GeneralInfo.PrinterID);
            Assert.Equal("127.0.0.99", loaded.GeneralInfo.IPAddress);
            Assert.Equal("Offline", loaded.PrinterStatus.GetSimpleStatus());
            Assert.Equal(1700000000, loaded.StatusTimeStamp);
            Assert.Equal("secret", AESEncryption.Decrypt(loaded.Password, REST.PasswordKey));
            // After the load, the REST list of stored printers has to hold exactly this one
            // printer.
            Assert.Equal("XJ14", (string)Agent.Send("GET", "/api/v1/agent/AllStoredPrinters").Json["AllStoredPrinters"].Single()["SerialNumber"]);

            // SetPrinters with an empty list deletes all printers.
            int mark = m_Agent.Mark();
            // An empty SetPrinters list deletes all printers; the SetPrintersComplete event with
            // an empty serial marks the end, after which both the table and memory must be empty.
            Agent.Send("PUT", "/api/v1/agent", "{\"SetPrinters\":[]}");
            m_Agent.WaitEvent(mark, "/completion", "SetPrintersComplete", "", 60);
            Assert.Equal(0L, Convert.ToInt64(Agent.Sql("SELECT COUNT(*) FROM printers")));
            Assert.Empty(Database.Instance.Printers);
        }
    }
}
