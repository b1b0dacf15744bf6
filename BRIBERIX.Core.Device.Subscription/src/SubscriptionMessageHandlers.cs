/*
 * Declares delegate signatures for hub message callbacks, each taking an identifying string and a
 * string payload.
 */
using BRIBERIX.Core.Helper.Logging;
using Microsoft.AspNetCore.SignalR.Client;
using BRIBERIX.Core.Helper.Api;
using BRIBERIX.Core.Helper.Http;
using BRIBERIX.Core.Models;

namespace BRIBERIX.Core.Device.Subscription;

public delegate void DirectMessageReceivedHandler(string agentHash, string message);
public delegate void MessageReceivedHandler(string agentHash, string message);
/// <summary>
/// Unlike most of these, the first argument is a user hash rather than an agent hash.
/// </summary>
public delegate void PortalMessageReceivedHandler(string userHash, string message);
public delegate void ResultReceivedHandler(string agentHash, string result);
public delegate void ScaleReadingReceivedHandler(string agentHash, string scaleData);
public delegate void SystemDirectMessageReceivedHandler(string agentHash, string message);
/// <summary>
/// Keyed by table name instead of a hash.
/// </summary>
public delegate void TableChangeReceivedHandler(string tableName, string changeData);
