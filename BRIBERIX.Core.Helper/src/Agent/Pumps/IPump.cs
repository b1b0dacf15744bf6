namespace BRIBERIX.Core.Helper.Agent.Pumps;

/// <summary>
/// One pump per agent; callers dispose it to release the serial port.
/// </summary>
public interface IPump : IDisposable, IAsyncDisposable
{
    public bool LookForCompanyAndSiteInformation();

    public bool LookForComPortInformation();

    /// <summary>
    /// True when at least one scale row exists for the agent.
    /// </summary>
    public bool LookForScaleInformation();

    /// <summary>
    /// Tests the associated com port, checks to make sure it opens and any other 
    /// information for opening it correctly.
    /// </summary>
    /// <returns></returns>
    public bool TestComPort();

    /// <summary>
    /// Connects the serial port.
    /// </summary>
    /// <returns></returns>
    public bool ConnectComPort();

    /// <summary>
    /// Delays the thread.
    /// </summary>
    /// <param name="mil"></param>
    public void Wait(int mil);

    /// <summary>
    /// Asks if the comport is connected, only if so will go through the 
    /// cycle.
    /// </summary>
    /// <returns></returns>
    public bool IsConnected();

    /// <summary>
    /// Reads the last scale value from the com port, store it to the DB
    /// </summary>
    public void ReadAndStore();

    /// <summary>
    /// Infinite loop where it runs until app is shutdown.
    /// </summary>
    public void Cycle();

}
