/*
 * Implements the pump by fetching agent, com port, scale and count data over HTTP through
 * HttpHelper, blocking on every task with Result or Wait. The constructor sets the static
 * HttpHelper.API_KEY from appsettings.json before loading the Agent. TestComPort runs
 * LookForComPortInformation and then opens a throwaway port. ConnectComPort builds and opens
 * _serialPort only after that test passes. ReadAndStore polls _serialPort, cuts the reading, posts
 * the scale and closes the port in finally, so each later call reopens it.
 */
using BRIBERIX.Core.Helper.Http;
using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System.Buffers.Text;
using System.IO.Ports;
using System.Linq;

namespace BRIBERIX.Core.Helper.Agent.Pumps;

public class PumpWebApiHelper : BasePump
{
    /// <summary>
    /// A new builder re-reads appsettings.json on every access, and nothing is cached. The file is
    /// not optional, so if it is missing the build throws.
    /// </summary>
    public static IConfigurationRoot Configuration
    {
        get
        {
            return new ConfigurationBuilder()
             .AddJsonFile("appsettings.json")
             .Build();
        }
    }

    public PumpWebApiHelper(string agentHash) : base(agentHash)
    {
      
        //Find the Agent
        BRIBERIX.Core.Helper.Http.HttpHelper.API_KEY = Configuration["ApiKey"] ?? string.Empty;
        // The API key is assigned first and is static, so it stays in force for every HttpHelper
        // call after construction. Result blocks until the lookup ends, and Agent may come back
        // null, which every Look method checks for.
        Agent = HttpHelper.GetAgent(agentHash).Result;
    }

    #region Overrides

    /// <summary>
    /// Connects the serial port.
    /// </summary>
    /// <returns></returns>
    public override bool ConnectComPort()
    {
        // TestComPort briefly opens a separate port with the same settings, so the port must be
        // free here. A failed test returns false without logging.
        if (TestComPort())
        {
            try
            {
                // The settings are fetched again, since TestComPort fetched its own copy.
                var comPort = HttpHelper.GetComPort(this.AgentHash).Result;

                // Names match case-insensitively, so "even" gives Parity.Even. Enum.TryParse also
                // accepts numeric text. Unknown text returns false without a log.
                if (!Enum.TryParse(comPort.Parity ,true ,out Parity Parity))
                {
                    return false;
                }

                // StopBits is parsed from its text, so a name such as "One" and the number "1"
                // both give StopBits.One.
                if (!Enum.TryParse(comPort.StopBits.ToString(), true, out StopBits StopBits))
                {
                    return false;
                }

                _serialPort = new SerialPort(comPort.PortName, comPort.BaudRate, Parity, comPort.DataBits, StopBits);
                _serialPort.Open();
                return true;
            }
            catch (Exception ex)
            {
                // Failures from the HTTP fetch, which Result wraps in an AggregateException, and
                // from Open are logged by message only and reported as false.
                LoggingHelper.LogError(ex.Message, false);
                return false;
            }
        }
        else
        {
            return false;
        }
    }


    public override bool LookForCompanyAndSiteInformation()
    {
        // The checks stop at the first failure, so without an Agent no HTTP call is made.
        if(Agent == null)
        {
            return false;
        }

        if(HttpHelper.GetCompanyCount(Agent.Hash).Result < 1)
        {
            return false;
        }

        if(HttpHelper.GetSiteCount(Agent.Hash).Result < 1)
        {
            return false;
        }

        return true;      
    }

    /// <summary>
    /// Counts the rows on the com port, look for at least one row
    /// </summary>
    /// <returns></returns>
    public override bool LookForComPortInformation()
    {
        if (Agent == null) return false;

        // Any positive count passes. A zero or negative count fails.
        return HttpHelper.GetComPortCount(Agent.Hash).Result > 0;
  
    }

    /// <summary>
    /// Counts the rows on the scale, look slong as has at least one row
    /// </summary>
    /// <returns></returns>
    public override bool LookForScaleInformation()
    {
        if (Agent == null) return false;

        return HttpHelper.GetScaleCount(Agent.Hash).Result > 0;
    }

    /// <summary>
    /// Reads the last scale value from the com port, store it to the DB
    /// </summary>
    public override void ReadAndStore()
    {
        // The scale is fetched first. If none is found, a warning is logged and the port is never
        // touched.
        var scale = HttpHelper.GetScale(AgentHash).Result;

        if (scale != null)
        {
            try
            {
                // The port is null when ConnectComPort never succeeded. The finally block still
                // runs but does nothing.
                if (_serialPort == null)
                {
                    LoggingHelper.LogError("Serial port is NULL.", false);
                    return;
                }

                // The finally block below closes the port after every call, so a second call lands
                // here and reopens it.
                if (!_serialPort.IsOpen)
                {
                    _serialPort.Open();
                }

                string receive = string.Empty;
                // Up to 10 polls 300 ms apart, about 3 seconds in all. If nothing arrives, the
                // loop exits with receive still empty.
                var tries = 10;
                var i = 0;

                while (string.IsNullOrEmpty(receive))
                {
                    if (i >= tries)
                    {                        
                        break;
                    }

                    Thread.Yield();

                    //wait 300 ms
                    Thread.Sleep(300);

                    receive = _serialPort.ReadExisting();
                    i++;

                    
                }

                // readLength is either "start,length" or a single count taken from the front: "6"
                // on "12.50 kg" keeps "12.50 ". Unparsable values leave receive whole.
                if (Parameters != null && Parameters.ContainsKey("readLength"))
                {


                    //set a start and a length value
                    if (Parameters["readLength"].Contains(","))
                    {
                        var parts = Parameters["readLength"].Split(',');
                        if (parts.Length == 2)
                        {
                            // For example, "2,3" on "ABCDEFGH" gives "CDE".
                            if (int.TryParse(parts[0], out int start) && int.TryParse(parts[1], out int length))
                            {
                                // A reading shorter than start plus length is kept whole instead
                                // of being cut.
                                if (!(receive.Length < start + length))
                                    receive = receive.Substring(start, length);
                            }
                        }
                    }
                    else
                    {                     

                        //grab the characters 
                        if (Int32.TryParse(Parameters["readLength"], out var readLength))
                        {
                            //check if the length is greater than the readLength
                            if (!(receive.Length < readLength))
                                receive = receive.Substring(0, readLength);
                        }
                    }


                    //update Scale object with last read value and date
                    scale.LastReadValue = receive.Trim();
                    // This uses local time. An empty reading left by the poll timeout is posted as
                    // well.
                    scale.LastReadDateTime = DateTime.Now;

                    //write to log
                    LoggingHelper.LogInformation($">>> Scale Data: {receive.Trim()}", true);

                    //write to DB
                    HttpHelper.PostScale(scale).Wait();
                }
                else
                {
                    // Empty entries are kept, so repeated separators shift the indexes. "ST GS
                    // 12.50 kg" splits into four parts, and parts 2 and 3 give "12.50 kg".
                    string[] parts = receive.Split(new char[] { '\n', '\r', ' ' });
                    if (parts.Length > 3)
                    {
                        var scaleData = parts[2] + " " + parts[3];
                        LoggingHelper.LogInformation($">>> Scale Data: {scaleData.Trim()}", true);

                        scale.LastReadValue = scaleData.Trim();
                        scale.LastReadDateTime = DateTime.Now;                     

                        HttpHelper.PostScale(scale).Wait();
                    }
                    else
                    {
                        //unusable data: store an empty value
                        scale.LastReadValue = string.Empty;
                        // Fewer than four parts, including the single empty part left after a
                        // timeout, still posts an empty value with the current time.
                        scale.LastReadDateTime = DateTime.Now; 
                        HttpHelper.PostScale(scale).Wait();
                    }
                }

            

            }
            catch (Exception ex)
            {
                // Failures in Open, ReadExisting or PostScale land here, and the scale is then not
                // posted.
                LoggingHelper.LogError("Error reading data from the serial port: " + ex.Message, false);
            }
            finally
            {
                if (_serialPort != null && _serialPort.IsOpen)
                {
                    _serialPort.Close();
                }
            }
        }
        else
        {
            LoggingHelper.LogWarning("No scale associated with the agent hash found in the database.", false);
        }
        
    }

    /// <summary>
    /// Tests the associated com port, checks to make sure it opens and any other 
    /// information for opening it correctly.
    /// </summary>
    /// <returns></returns>
    public override bool TestComPort()
    {
        // A port that is already connected returns true without a test open.
        if (!LookForComPortInformation()) return false;

        if (IsConnected()) return true;

        // This fetch, like the count above, is outside the try, so its failures reach the caller.
        var comPort = HttpHelper.GetComPort(this.AgentHash).Result;

        if (comPort.PortName == string.Empty) return false;        
            
        if (!Enum.TryParse(comPort.Parity, true, out Parity Parity))
        {
            return false;
        }

        if (!Enum.TryParse(comPort.StopBits.ToString(), true, out StopBits StopBits))
        {
            return false;
        }

        try
        {
            // The using block disposes the test port, so the port is never held past this method.
            using (SerialPort testPort = new SerialPort(comPort.PortName, comPort.BaudRate, Parity, comPort.DataBits, StopBits))
            {
                testPort.Open();
                
                if (testPort.IsOpen)
                {
                    testPort.Close();
                    return true;
                }
                else
                {
                    return false;
                }
            }

        }
        catch (IOException ioEx)
        {
            // Only these three exception types are caught and logged. Any other type reaches the
            // caller.
            LoggingHelper.LogError(comPort.PortName + " port is already open or unavailable", false);
            return false;
        }
        catch (UnauthorizedAccessException authEx)
        {
            LoggingHelper.LogError(comPort.PortName + " lack of permission to access the port", false);
            return false;
        }
        catch (ArgumentException argEx)
        {
            LoggingHelper.LogError(comPort.PortName + " invalid port name or settings", false);
            return false;
        }   
        
    }


    #endregion
}
