/*
 * Names the kinds a job fragment can be, as an enum whose members take implicit consecutive values
 * starting at zero.
 */
namespace BRIBERIX.Core.Agent.Runtime.JobFragments
{
    /// <summary>
    /// DataCollection is 0, so an unset FragmentType reads as DataCollection.
    /// </summary>
    public enum FragmentType
    {
        DataCollection,
        DataProcessing,
        DataTransmission,
        DataPersistence,
        Coordination,
        ProcessManagement,
        /// <summary>
        /// Default holds 6, so it is not what default(FragmentType) yields.
        /// </summary>
        Default,
        Dependent,
        Drone,
        Local,
        MonitoringFragment,
        Process,
        Reporting,
        Distributable,
        Computational,
        Network,
        Custom,
        Output,
        Validation,
        Infrastructure,
        ProcessingFragment,
        Processor,
        CPU,
        /// <summary>
        /// Values follow declaration order, so inserting or reordering members shifts every later
        /// number; Data, last of 24, is 23.
        /// </summary>
        Data
    }
}
