/*
 * Backs the first-run screen: the start-at-login toggle starts from the registry's current state,
 * and a don't-show-again flag is kept for the caller to read.
 */
namespace DraleRio.Core.UI;

/// `StartAtLogin` writes through to the startup registration the instant it changes; if that
/// fails, the toggle reverts to the registered state and the error is shown.
public sealed class WelcomeViewModel : ViewModelBase
{
    private readonly IStartupRegistry _startup;
    private bool _startAtLogin;
    private bool _dontShowAgain;
    private string _errorMessage = "";

    public WelcomeViewModel(IStartupRegistry startup)
    {
        _startup = startup ?? throw new ArgumentNullException(nameof(startup));
        _startAtLogin = _startup.IsRegistered;
    }

    public bool StartAtLogin
    {
        get => _startAtLogin;
        set
        {
            // Setting the same value again makes no registry call.
            if (!SetProperty(ref _startAtLogin, value)) return;
            try
            {
                if (value) _startup.Register(); else _startup.Unregister();
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                // Writes the field directly and raises StartAtLogin by its caller name, so the
                // bound control snaps back without re-entering the setter or calling the registry
                // again.
                _startAtLogin = _startup.IsRegistered;
                Raise();
            }
        }
    }

    public bool DontShowAgain { get => _dontShowAgain; set => SetProperty(ref _dontShowAgain, value); }

    public string ErrorMessage { get => _errorMessage; private set => SetProperty(ref _errorMessage, value); }
}
