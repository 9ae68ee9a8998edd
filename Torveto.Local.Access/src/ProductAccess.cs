/*
 * Declares access modes and the contracts for reading a user's stored entitlement bytes and for
 * deciding whether a user may use the product.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Torveto.Local.Licensing;

namespace Torveto.Local.Access;

public enum EssAccessMode {
    None,
    FirstPage,
    Full
}

public interface IStoredEntitlements {
    byte[]? Read(Guid userId);
}

public interface IProductAccess {
    bool IsAllowed(Guid userId);
}
