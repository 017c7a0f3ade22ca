namespace Shared.Client.App.Interfaces;

public interface ILoginAction
{
    bool GoToLogin { get; }
    bool Authenticating { get; set; }
    Task SubmitWithLinksAsync(bool goToLogin = false);
    Task PlapResponseAsync(IConfiguratorManager configurationManager);
    Task ServiceResponseAsync(IConfiguratorManager configurationManager);
}
