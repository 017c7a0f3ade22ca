/*
 * Holds an optional source-IP override and raises OnOverrideSrcUpdated only when an assignment
 * actually changes the value.
 */
using System;

namespace Shared.Client.Logic.Provider
{
    public class OverrideSrcIpProvider
    {
        private string _overrideSrcIp;
        public event Action OnOverrideSrcUpdated;
        public string OverrideSrcIp
        {
            get => _overrideSrcIp;
            set
            {
                var prevOverrideSrcIp = _overrideSrcIp;
                _overrideSrcIp = value;
                // Uses ordinal string equality, so reassigning the same value, or null over null,
                // stays silent.
                if (_overrideSrcIp != prevOverrideSrcIp)
                {
                    OnOverrideSrcUpdated?.Invoke();
                }
            }
        }
    }
}
