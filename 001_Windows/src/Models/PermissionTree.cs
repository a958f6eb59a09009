/*
 * Immutable node of a permission tree: init-only properties fix its key, label resource, default
 * flag, since value, parent key and children, which default to empty.
 */
using System;

namespace BelvoVex.Models
{
    public sealed class PermissionNode
    {
        public string key { get; init; }              // Full key
        public string labelKey { get; init; } = "";   // Resource key
        public bool isDefault { get; init; }
        public int since { get; init; }
        public string requires { get; init; }    // Parent key
        public PermissionNode[] children { get; init; } = Array.Empty<PermissionNode>();
    }
}
