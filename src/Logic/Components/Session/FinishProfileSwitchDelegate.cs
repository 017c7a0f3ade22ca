/*
 * Declares a parameterless void callback named for finishing a profile switch.
 */
namespace Shared.Client.Logic.Components.Session;

public delegate void FinishProfileSwitchDelegate();
