using SimSwitch.Core.Models;

namespace SimSwitch.Core.Services.Interfaces;

/// <summary>Lists and activates Windows power plans.</summary>
public interface IPowerPlanService
{
    List<PowerPlanInfo> GetAvailablePlans();
    bool SetActivePlan(Guid planGuid);
}
