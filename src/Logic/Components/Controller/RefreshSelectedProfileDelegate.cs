/*
 * Declares a parameterless void callback named for refreshing the selected profile.
 */
namespace Shared.Client.Logic.Components.Controller;

public delegate void RefreshSelectedProfileDelegate();
