/*
 * Remote users are stored as a name, a role and the SHA-256 hex hash of a random token. Create
 * returns the plain token only once, and Authenticate hashes a presented token and compares it in
 * constant time against each stored hash. Permitted then decides which commands the resulting role
 * may run. The list is replaced copy-on-write under a lock, and each new list is persisted before
 * it becomes current.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ArusLimit;

public enum RemoteRole { Viewer, Operator }
internal sealed record RemoteUser(string Name, RemoteRole Role, string Hash);

/// <summary>Service-owned remote users with hashed tokens. Only operators may change routing.</summary>
internal sealed class RemoteUsers
{
    private readonly string file;
    private readonly object gate = new();
    private List<RemoteUser> users;
    public RemoteUsers(string? file = null)
    {
        this.file = file ?? Path.Combine(AppData.Root, "remote-users.json");
        users = AppData.Read(this.file, new List<RemoteUser>());
    }
    public RemoteUser[] List() { lock (gate) return [.. users]; }
    public string Create(string name, RemoteRole role)
    {
        if (string.IsNullOrWhiteSpace(name) || !Enum.IsDefined(role))
            throw new ArgumentException("Invalid user.");
        // 32 random bytes give 64 hex characters, which is the exact length Authenticate requires.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        lock (gate)
        {
            if (users.Any(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException("User already exists.");
            // The new list is written to disk first and swapped in only if the write succeeds, so
            // a failed write leaves the users unchanged.
            var next = users.Append(new(name, role, Hash(token))).ToList();
            AppData.Write(file, next);
            users = next;
        }
        return token;
    }
    public void Remove(string name)
    {
        lock (gate)
        {
            // Removing a name that does not exist still rewrites the file with the same users.
            var next = users.Where(x => !x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
            AppData.Write(file, next);
            users = next;
        }
    }
    public RemoteRole? Authenticate(string? token)
    {
        // Tokens of any other length are rejected before hashing.
        if (token is not { Length: 64 }) return null;
        var hash = Convert.FromHexString(Hash(token));
        lock (gate)
        {
            foreach (var user in users)
                if (CryptographicOperations.FixedTimeEquals(hash, Convert.FromHexString(user.Hash)))
                    return user.Role;
        }
        return null;
    }
    private static string Hash(string token) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the read commands are open to every role and the
    /// changing commands only to Operator.
    /// </summary>
    public static bool Permitted(RemoteRole role, string command) =>
        command is "status" or "rules" or "service-rules" or "history" or "statistics" or "connections" ||
        role == RemoteRole.Operator && command is "replace" or "service-replace" or "start" or "stop" or "resolve";
}

/// <summary>
/// Days defaults to 1 and Search to an empty string when the request omits them.
/// </summary>
internal sealed record RemoteRequest(string Token, string Command, List<NetworkRule>? Rules = null,
    ServiceRules? ServiceRules = null, string? PromptId = null, bool Allow = false, int Days = 1,
    string Search = "");
