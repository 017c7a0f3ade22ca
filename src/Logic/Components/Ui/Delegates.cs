/*
 * Declares the void callback types of the UI layer. Only the logout, SAML link, stored settings
 * and weblink callbacks carry arguments, such as a URL with an optional instance Guid for SAML
 * links.
 */
namespace Shared.Client.Logic.Components.Ui;

using Shared.Client.Logic.Components.Ui.Types;

public delegate void CleanUpStateDelegate();
public delegate void LogoutDelegate(bool clearCredentials, ErrorMessage? errorMessage);
public delegate void ReadyDelegate();
public delegate void SamlLinkDelegate(string url, Guid? instance);
public delegate void SendCurrentStateDelegate();
public delegate void SendStoredSettingsDelegate(string secureStorageBlob);
public delegate void ShutdownDelegate();
public delegate void SuspendOrResumeDelegate();
public delegate void WeblinkActivatedDelegate(string url);
