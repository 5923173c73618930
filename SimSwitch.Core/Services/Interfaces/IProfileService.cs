using SimSwitch.Core.Models;

namespace SimSwitch.Core.Services.Interfaces;

/// <summary>Stores profiles and remembers the active one. Safe to call from several threads.</summary>
public interface IProfileService
{
    List<Profile> GetAllProfiles();
    Profile? GetProfile(Guid id);
    Profile? GetActiveProfile();
    void SaveProfile(Profile profile);
    void DeleteProfile(Guid id);
    void SetActiveProfile(Guid id);
}
