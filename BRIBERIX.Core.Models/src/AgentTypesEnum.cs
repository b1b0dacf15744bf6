/*
 * Lists the agent kinds with fixed numeric values, nested inside a class. AgentInfoExt stores
 * these by name, so renaming a member breaks parsing of stored values; None, zero, is both the
 * default and the empty placeholder.
 */
namespace BRIBERIX.Core.Models
{
    public class AgentTypesEnum
    {
        public enum AgentTypes
        {
            None = 0,
            Base = 1,
            TagReader = 2,
            CardReader = 3,
            Camera = 4,
            Scale = 5,
            NiteOwl = 6,
            SapIntegration = 7,
            GenericIntegration = 8,
            V200 = 9,
            V90 = 10,
            Server = 11,
            Workstation = 12,
            CreditCard = 13,
            Windows = 14,
            Linux = 15,
            GasSensor = 16,
            AxisCamera = 17,
            Android = 18,
            Client = 19,
        }
    }
}
