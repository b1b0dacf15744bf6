/*
 * Database-backed pump that checks an agent's setup in CoreContext, opens the serial port recorded
 * for its hash and saves the scale's latest reading. The agent row is loaded once in the
 * constructor. Every later step uses the first ComPorts or Scales row for that hash.
 */
using BRIBERIX.Core.Data;
using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.Models;
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace BRIBERIX.Core.Helper.Agent.Pumps;

public class PumpDbHelper : BasePump
{
   public CoreContext Context { get; private set; }

   public PumpDbHelper(CoreContext context, string agentHash) : base(agentHash) {
      Context = context;
      // Looked up once; if no configuration has this hash, Agent stays null and every Look check
      // returns false for this instance's lifetime.
      Agent = Context.AgentConfigurations.FirstOrDefault(c => c.Hash == AgentHash);
   }

   public override bool LookForCompanyAndSiteInformation() {
      if (Agent == null) return false;
      // AsEnumerable switches to in-memory LINQ, so companies and sites are enumerated client-side
      // before counting.
      if (Context.Companies.AsEnumerable().Count(c => c.Id == Agent.CompanyId) < 1) return false;
      if (Context.Sites.AsEnumerable().Count(s => s.Id == Agent.SiteId) < 1) return false;

      return true;
   }

   public override bool LookForComPortInformation() {
      if (Agent == null) return false;
      if (Context.ComPorts.AsQueryable().Count(c => c.AgentHash == AgentHash) < 1) return false;

      return true;
   }

   public override bool LookForScaleInformation() {
      if (Agent == null) return false;
      if (Context.Scales.AsQueryable().Count(c => c.AgentHash == AgentHash) < 1) return false;

      return true;
   }

   public override bool TestComPort() {
      // This check guarantees a ComPorts row exists, so cComPort below is not null; an already
      // open _serialPort passes without a probe.
      if (!LookForComPortInformation()) return false;
      if (IsConnected()) return true;

      var retVal = false;
      var cComPort = Context.ComPorts.FirstOrDefault(c => c.AgentHash == AgentHash);

      // Parity is parsed by name, ignoring case, and StopBits goes through ToString, so it must
      // render as a StopBits name or number. A parse failure returns false before any port is
      // touched.
      if (!Enum.TryParse(cComPort.Parity, true, out Parity parity)) return false;
      if (!Enum.TryParse(cComPort.StopBits.ToString(), true, out StopBits stopBits)) return false;

      try {
         // Opens and closes a throwaway port; only the three caught exception types become false,
         // and others reach the caller.
         using (var serialPort = new SerialPort(cComPort.PortName, cComPort.BaudRate, parity, cComPort.DataBits, stopBits)) {
            serialPort.Open();
            if (serialPort.IsOpen) {
               serialPort.Close();
               retVal = true;
            } else {
               retVal = false;
            }
         }
      }
      catch (IOException) {
         LoggingHelper.LogError(cComPort.PortName + " port is already open or unavailable", false);
         retVal = false;
      }
      catch (UnauthorizedAccessException) {
         LoggingHelper.LogError(cComPort.PortName + " lack of permission to access the port", false);
         retVal = false;
      }
      catch (ArgumentException) {
         LoggingHelper.LogError(cComPort.PortName + " invalid port name or settings", false);
         retVal = false;
      }

      return retVal;
   }

    public override bool ConnectComPort() {
        // Repeats the probe, so the port is opened and closed once, then opened again and kept in
        // _serialPort; any failure is logged and returns false.
        if (TestComPort()) {
            try {
                var com = Context.ComPorts.FirstOrDefault(c => c.AgentHash == AgentHash);
                if (!Enum.TryParse(com.Parity, true, out Parity parity)) return false;
                if (!Enum.TryParse(com.StopBits.ToString(), true, out StopBits stopBits)) return false;
                _serialPort = new SerialPort(com.PortName, com.BaudRate, parity, com.DataBits, stopBits);
                _serialPort.Open();
                return true;
            } catch (Exception e) {
                LoggingHelper.LogError(e.Message, false);
                return false;
            }
        }
        return false;
    }

   public override void ReadAndStore() {
      var cScale = Context.Scales.FirstOrDefault(c => c.AgentHash == AgentHash);

      if (cScale != null) {
         try {
            if (!_serialPort.IsOpen) {
               _serialPort.Open();
            }

            // Read the data from the serial port repeatedly until something is read
            string data = string.Empty;
            // Up to 10 polls with a 300 ms sleep before each, so an idle port costs about 3
            // seconds and leaves data empty.
            int maxRetries = 10; // Maximum number of retries
            int retries = 0;
            while (String.IsNullOrEmpty(data)) {
               if (retries >= maxRetries) {
                  break; // Exit the loop if the maximum number of retries is reached
               }
               Thread.Yield(); // Give other threads a chance to execute
               Thread.Sleep(300); // Wait for 300 milliseconds before retrying
               data = _serialPort.ReadExisting(); // Try reading the data again
               retries++;
            }

            // Split the data into lines or commands as needed
            string[] lines = data.Split(new[] { '\n', '\r', ' ' });
            var reading = string.Empty;
            // Splitting on newline, carriage return and space keeps empty tokens, and the reading
            // is tokens 2 and 3. "A B C D" gives "C D", but "\r\nA B C D" gives "A B".
            if (lines.Length > 3) {
               reading = lines[2] + " " + lines[3];

               LoggingHelper.LogError(">>> Scale Data: " + reading.Trim(), true);

               // Save the data to the database
               cScale.LastReadValue = reading.Trim();
               cScale.LastReadDateTime = DateTime.Now;
               Context.SaveChanges();
            }
            else {
               // Fewer than four tokens still saves, with an empty value and a fresh timestamp.
               cScale.LastReadValue = string.Empty;
               cScale.LastReadDateTime = DateTime.Now;
               Context.SaveChanges();
            }
         }
         catch (Exception e) {
            Console.WriteLine("Error reading data from the serial port: " + e.Message);
         }
         finally {
            // The port is closed after every read, so the next Cycle must pass the checks and
            // reconnect.
            if (_serialPort.IsOpen) {
               _serialPort.Close();
            }
         }
      }
      else {
         Console.WriteLine("No scale associated with the agent hash found in the database.");
      }
   }

}
