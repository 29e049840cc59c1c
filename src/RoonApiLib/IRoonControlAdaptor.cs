/*
 * Contract for a controllable device: display name, volume limit and level, mute, power and
 * selection state, plus async setters returning a success flag and a status query taking a maximum
 * age in milliseconds.
 */
using System.Threading.Tasks;

namespace RoonApiLib
{
    public interface IRoonControlAdaptor
    {
        string DisplayName { get; }
        int MaxVolume { get; }
        int Volume { get; }
        bool Muted { get; }
        bool Power { get; }
        bool Selected { get; }
        Task<bool> SetVolume(int volume);
        Task<bool> SetMuted(bool muted);
        Task<bool> SetPower(bool on);
        Task<bool> Select();
        Task<bool> GetStatus(int maxAgeMS);
    }
}
