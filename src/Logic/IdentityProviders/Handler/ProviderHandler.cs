namespace Shared.Client.Logic.IdentityProviders.Handler;

using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Cryptography;
using Shared.Service.Exceptions;

/// <summary>
/// Runs the user actions an identity provider needs to sign in or renew its authentication: it
/// queues the action of the provider's kind and puts the user's answer on the provider.
/// </summary>
public class ProviderHandler
{
    private readonly ActionCenter _actionCenter;
    private readonly bool _usePinCaching;

    /// <summary>
    /// With pin caching, a certificate whose pin is cached renews without asking for the pin.
    /// </summary>
    public ProviderHandler(IdentityProvider identityProvider, bool usePinCaching, ActionCenter actionCenter)
    {
        IdentityProvider = identityProvider;
        _usePinCaching = usePinCaching;
        _actionCenter = actionCenter;
    }

    public IdentityProvider IdentityProvider { get; }

    /// <summary>
    /// The answer of the last browser sign-in (the URL given to setMimeUrl).
    /// </summary>
    public string? SamlAnswer { get; private set; }

    /// <summary>
    /// Queues the login action of the provider's kind. Once an answer is on the provider,
    /// signInAsync runs; it returns true when signed in (the action then leaves) and throws
    /// ErrorMessageException to show an error on the action.
    /// </summary>
    public async Task<LoginAction> AddLoginActionAsync(Func<LoginAction, Task<bool>> signInAsync)
    {
        LoginAction action = IdentityProvider switch
        {
            CredentialProvider => new CredentialsLoginAction(),
            CertificateProvider => new CertificateLoginAction { Certificates = LoadCertificates(), UsePinCaching = _usePinCaching },
            SamlProvider => new ExternalLoginAction { Provider = IdentityProvider.Name },
            _ => throw new ProviderNotSupportedException("Identity provider is not supported"),
        };
        action.AnswerAsync = async a => await ApplyAsync(a).ConfigureAwait(false) && await signInAsync(action).ConfigureAwait(false);
        await _actionCenter.AddAsync(action).ConfigureAwait(false);
        return action;
    }

    /// <summary>
    /// Queues the renewal action of the provider's kind, showing error if given; renewedAsync
    /// runs once the answer is on the provider.
    /// </summary>
    public Task AddRenewalActionAsync(Func<Task> renewedAsync, ErrorMessage? error = null)
    {
        UserAction action = IdentityProvider switch
        {
            CredentialProvider => new RenewCredentialsAction(),
            CertificateProvider c when _usePinCaching && c.SecureCertificate.Pin != null => new RenewCertificateAction(),
            CertificateProvider => new RenewCertificatePinAction(),
            _ => new RenewExternalAction(),
        };
        action.Error = error;
        action.AnswerAsync = async a =>
        {
            await ApplyAsync(a).ConfigureAwait(false);
            await renewedAsync().ConfigureAwait(false);
            return true;
        };
        return _actionCenter.AddAsync(action);
    }

    /// <summary>
    /// Puts the answer of a login or renewal action on the provider; false when the answer only
    /// changed the action (certificates refreshed, pin prompt cancelled).
    /// </summary>
    public async Task<bool> ApplyAsync(UserAction action)
    {
        switch (action)
        {
            // Stored credentials are the ones the provider already holds.
            case CredentialsLoginAction { UseStoredCredentials: false } login:
                SetCredentials(login.Username, login.Password?.Clone());
                break;
            case RenewCredentialsAction renew:
                SetCredentials(((CredentialProvider)IdentityProvider).Credentials.Username, new SecureBytes(Encoding.UTF8.GetBytes(renew.Password ?? "")));
                break;
            case CertificateLoginAction login:
                return ApplyCertificate(login);
            case RenewCertificateAction or RenewCertificatePinAction:
                // The sign-in's signed data was used up: the certificate signs anew.
                var certificateProvider = (CertificateProvider)IdentityProvider;
                if (action is RenewCertificatePinAction pinned) certificateProvider.SecureCertificate.Pin = ToSecureString(pinned.Pin ?? "");
                certificateProvider.SignedData = SignData(certificateProvider.SecureCertificate.Id, DateTimeOffset.UtcNow.ToString("O"));
                break;
            case ExternalLoginAction login:
                login.LoginInProgress = true;
                try
                {
                    SamlAnswer = await _actionCenter.RequestSamlAnswerAsync(login.LiveAppInstance).ConfigureAwait(false);
                }
                finally
                {
                    login.LoginInProgress = false;
                }
                break;
            case RenewExternalAction:
                SamlAnswer = await _actionCenter.RequestSamlAnswerAsync(null).ConfigureAwait(false);
                if (IdentityProvider is SamlProvider saml) saml.SamlResponse = SamlAnswer;
                break;
        }
        return true;
    }

    private void SetCredentials(string username, SecureBytes? password)
    {
        ((CredentialProvider)IdentityProvider).Credentials = new Credentials
        {
            Username = username ?? "",
            Password = password == null ? "" : Encoding.UTF8.GetString(password.ToArray()),
            SecurePassword = password,
        };
    }

    private bool ApplyCertificate(CertificateLoginAction login)
    {
        if (login.Refresh)
        {
            login.Certificates = LoadCertificates();
            login.Refresh = false;
            return false;
        }
        if (login.CancelPinUi)
        {
            login.CancelPinUi = login.ShowPinUi = false;
            return false;
        }
        var certificate = login.SelectedCertificate ?? throw new ErrorMessageException(DisplayMessages.CertificateFailed);
        if (login.CleanPin)
        {
            certificate.RemoveCertificatePin();
            login.CleanPin = false;
        }
        certificate.Pin = login.Pin ?? certificate.Pin;
        var provider = (CertificateProvider)IdentityProvider;
        provider.SecureCertificate = certificate;
        provider.SignedData = SignData(certificate.Id, DateTimeOffset.UtcNow.ToString("O"));
        return true;
    }

    private static SecureString ToSecureString(string value)
    {
        var secure = new SecureString();
        foreach (var c in value)
        {
            secure.AppendChar(c);
        }
        secure.MakeReadOnly();
        return secure;
    }

    /// <summary>
    /// Data signed (RSA, SHA-256) with the key of the personal store's certificate of that thumbprint.
    /// </summary>
    internal static SignedData SignData(string thumbprint, string data)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        using var certificate = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).FirstOrDefault()
            ?? throw new ErrorMessageException(DisplayMessages.CertificateFailed);
        using var key = certificate.GetRSAPrivateKey() ?? throw new ErrorMessageException(DisplayMessages.CertificateFailed);
        var signature = key.SignData(Encoding.UTF8.GetBytes(data), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return new SignedData { Data = data, Signature = Convert.ToBase64String(signature), Certificate = certificate.ExportCertificatePem() };
    }

    /// <summary>
    /// The certificates with a private key in the user's personal store.
    /// </summary>
    private static List<SecureCertificate> LoadCertificates()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        return store.Certificates.Where(c => c.HasPrivateKey).Select(c => new SecureCertificate { Id = c.Thumbprint, Name = c.GetNameInfo(X509NameType.SimpleName, false) }).ToList();
    }
}
