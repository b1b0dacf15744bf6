/*
 * Declares two awaitable calls, PingMotherShip and TellMotherShipWeAreLeaving, both taking a
 * PingRequest.
 */
using System.Threading.Tasks;

namespace BRIBERIX.Core.Helper.Agent;

public interface IPing
{
    Task PingMotherShip(PingRequest request);

    Task TellMotherShipWeAreLeaving(PingRequest request);
}
