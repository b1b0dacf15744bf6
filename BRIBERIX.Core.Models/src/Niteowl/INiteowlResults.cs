namespace BRIBERIX.Core.Models.Niteowl;

/// <summary>
/// Results of the INiteowlIntegration calls. Each integration returns its own result classes
/// (026 Melteren models); callers read them through those classes, so these declare no members.
/// </summary>
public interface INiteowlCustomerResult { }
public interface INiteowlOriginCodeResult { }
public interface INiteowlContractDetailsResult { }
public interface INiteowlContractResult { }
public interface INiteowlContainerResult { }
public interface INiteowlFacilityCodeResult { }
public interface INiteowlVehicleResults { }
public interface INiteowlWasteGeneratorCodeResults { }
