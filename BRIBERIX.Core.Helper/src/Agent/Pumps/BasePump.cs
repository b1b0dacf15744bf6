/*
 * Base pump that drives one polling step over a serial port tied to an agent hash. Cycle runs a
 * chain of checks and only reads and stores a value when all of them pass. The check and read
 * methods are virtual and here return false or do nothing, so a plain BasePump only ever sleeps.
 * Subclasses supply the real lookups and share the port through the internal _serialPort field.
 */
using BRIBERIX.Core.Helper.Logging;
using BRIBERIX.Core.Models;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;

namespace BRIBERIX.Core.Helper.Agent.Pumps;

public class BasePump : IPump {

   internal SerialPort _serialPort;

   public Dictionary<string, string> Parameters { get; set; }
   public string AgentHash { get; private set; }
   public AgentConfigurationModel Agent { get; set; }

   public BasePump(string agentHash) {
      AgentHash = agentHash ?? string.Empty;
   }

   public virtual bool ConnectComPort() {
      return false;
   }

   /// <summary>
   /// Checks run in this order and stop at the first false, which then blocks the calling thread
   /// for 5000 ms; a fully successful pass calls ReadAndStore with no wait.
   /// </summary>
   public void Cycle() {
      if (LookForCompanyAndSiteInformation()) {
         if (LookForComPortInformation()) {
            if (LookForScaleInformation()) {
               if (TestComPort()) {
                  if (ConnectComPort()) {
                     if (IsConnected()) {
                        ReadAndStore();
                     }
                     else {
                        Wait(5000);
                     }
                  }
                  else {
                     Wait(5000);
                  }
               }
               else {
                  Wait(5000);
               }
            }
            else {
               Wait(5000);
            }
         }
         else {
            Wait(5000);
         }
      }
      else {
         Wait(5000);
      }
   }

   public virtual void Dispose() {
      if (_serialPort != null && _serialPort.IsOpen) _serialPort.Close();
   }

   public virtual async ValueTask DisposeAsync() {
      if (_serialPort != null && _serialPort.IsOpen) _serialPort.Close();
   }

   public bool IsConnected() {
      return _serialPort != null && _serialPort.IsOpen;
   }

   public virtual bool LookForCompanyAndSiteInformation() {
      return false;
   }

   public virtual bool LookForComPortInformation() {
      return false;
   }

   public virtual bool LookForScaleInformation() {
      return false;
   }

   public virtual void ReadAndStore() {
   }

   public virtual bool TestComPort() {
      return false;
   }

   public void Wait(int mil) {
      Thread.Yield();
      Thread.Sleep(mil);
   }
}
