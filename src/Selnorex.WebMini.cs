/*
 * Checks a signed JSON entitlement envelope and turns it into a record that says whether access is
 * allowed at a given instant. Verify first checks the envelope's size and the exact key set of
 * each object. It then rebuilds canonical bytes from the payload and protected header and checks
 * their Ed25519 signature against a public key chosen by key id. Only after that does it check the
 * payload's fields, time window and version. Every rejection surfaces as AuthProtocolException
 * through Require.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;


namespace Selnorex.WebMini;

internal sealed record WindowEntitlement(long Version, DateTimeOffset IssuedAt, DateTimeOffset NotBefore, DateTimeOffset ValidUntil, DateTimeOffset? ExpiresAt, bool Active, bool Lifetime) {
    private static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Only the issue and not-before checks get five minutes of skew: with IssuedAt 12:00, a now of
    /// 11:56 passes because 12:01 &gt;= 12:00, while 11:54 fails. A non-lifetime entitlement with
    /// null ExpiresAt is never allowed, since comparing with null yields false.
    /// </summary>
    public bool Allows(DateTimeOffset now) => Active && now + ClockSkew >= IssuedAt && now + ClockSkew >= NotBefore && now < ValidUntil && (Lifetime || now < ExpiresAt);
    public static WindowEntitlement Verify(JsonElement envelope, string subjectId, long highest, DateTimeOffset now) {
        // The 8192-byte limit is checked on the raw envelope text before any of its parts are
        // read.
        Require(Encoding.UTF8.GetByteCount(envelope.GetRawText()) <= 8192); Shape(envelope, "protected", "payload", "signature");
        var p = envelope.GetProperty("protected"); var payload = envelope.GetProperty("payload"); Shape(p, "alg", "key_id"); Shape(payload, "schema", "version", "subject", "product", "active", "lifetime", "expire_at", "issued_at", "not_before", "valid_until", "entitlement_version"); var subject = payload.GetProperty("subject"); Shape(subject, "type", "id"); Require(Text(p, "alg") == "Ed25519");
        // The base64 round-trip rejects signature text that is not the exact canonical encoding of
        // its 64 bytes. The signed bytes are the payload and protected objects in canonical form,
        // wrapped in an object whose two keys are already in ordinal order.
        var key = Text(p, "key_id") switch { "ent-prod-2026-01" => "QrszsnK1/8bffCMdpRVaCjIt6t1HtzyuJMIYWzau0sE=", "ent-prod-2027-01" => "BGBLtqdG88MvImnBJwaj5/qED/WUEYzbf9pZqixQPao=", _ => throw new AuthProtocolException() }; var signature = Text(envelope, "signature"); byte[] sig; try { sig = Convert.FromBase64String(signature); } catch (FormatException) { throw new AuthProtocolException(); } Require(sig.Length is 64 && Convert.ToBase64String(sig) == signature); var bytes = Encoding.UTF8.GetBytes($$"""{"payload":{{Canonical(payload)}},"protected":{{Canonical(p)}}}"""); Org.BouncyCastle.Crypto.Signers.Ed25519Signer verifier = new(); verifier.Init(false, new Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters(Convert.FromBase64String(key), 0)); verifier.BlockUpdate(bytes, 0, bytes.Length); Require(verifier.VerifySignature(sig));
        Require(Text(payload, "schema") == "com.ixtara.entitlement" && Integer(payload.GetProperty("version")) == 1 && Text(payload, "product") == "window" && Text(subject, "type") == "user" && subjectId.Length > 0 && Text(subject, "id") == subjectId);
        // The window may span at most three days: valid_until exactly three days after issued_at
        // passes, one second more fails. Lifetime entitlements must have a null expire_at, and
        // active non-lifetime ones must have one.
        var issued = Time(payload.GetProperty("issued_at")); var nb = Time(payload.GetProperty("not_before")); var until = Time(payload.GetProperty("valid_until")); Require(until > issued && until - issued <= TimeSpan.FromDays(3) && nb < until && nb <= issued + ClockSkew && now + ClockSkew >= issued && now + ClockSkew >= nb && now < until); var active = Bool(payload, "active"); var lifetime = Bool(payload, "lifetime"); var expire = payload.GetProperty("expire_at"); var expires = expire.ValueKind is JsonValueKind.Null ? null : (DateTimeOffset?)Time(expire); Require(!lifetime || expires is null); Require(!active || lifetime || expires is not null);
        // A version equal to highest is accepted and a lower one is rejected, so older
        // entitlements cannot replace newer ones; a highest of 0 accepts any positive version.
        var version = Integer(payload.GetProperty("entitlement_version")); Require(version > 0 && highest >= 0 && version >= highest); return new(version, issued, nb, until, expires, active, lifetime);
    }
    /// <summary>
    /// Equal counts plus each key occurring exactly once means the object holds exactly these keys,
    /// with no extras and no duplicates.
    /// </summary>
    internal static void Shape(JsonElement element, params string[] keys) { Require(element.ValueKind == JsonValueKind.Object); var names = element.EnumerateObject().Select(p => p.Name).ToArray(); Require(names.Length == keys.Length && keys.All(key => names.Count(n => n == key) == 1)); }
    /// <summary>
    /// Only printable ASCII without quote or backslash is accepted, so Canonical can emit strings
    /// without any escaping.
    /// </summary>
    internal static string Text(JsonElement element, string name) => String(element.GetProperty(name)); private static string String(JsonElement item) { Require(item.ValueKind == JsonValueKind.String); var text = item.GetString()!; Require(text.All(c => c is >= '!' and <= '~' && c is not ('"' or '\\'))); return text; }
    /// <summary>
    /// Builds the signed form: keys sorted ordinally, no whitespace, and numbers as plain integers.
    /// Arrays throw.
    /// </summary>
    private static string Canonical(JsonElement item) => item.ValueKind switch { JsonValueKind.Object => "{" + string.Join(",", item.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal).Select(p => $"\"{p.Name}\":{Canonical(p.Value)}")) + "}", JsonValueKind.String => $"\"{String(item)}\"", JsonValueKind.Number => Integer(item).ToString(CultureInfo.InvariantCulture), JsonValueKind.True => "true", JsonValueKind.False => "false", JsonValueKind.Null => "null", _ => throw new AuthProtocolException() };
    /// <summary>
    /// The upper bound is 2^53 − 1, the largest integer a double holds exactly.
    /// </summary>
    private static long Integer(JsonElement element) { Require(element.ValueKind == JsonValueKind.Number); Require(element.TryGetInt64(out var value) && value is >= 0 and <= 9_007_199_254_740_991); return value; }
    private static bool Bool(JsonElement element, string name) => element.GetProperty(name).ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => throw new AuthProtocolException() };
    /// <summary>
    /// Accepts only whole-second UTC text in the exact form yyyy-MM-ddTHH:mm:ssZ, with no fractions
    /// or offsets.
    /// </summary>
    private static DateTimeOffset Time(JsonElement element) { if (!DateTimeOffset.TryParseExact(String(element), "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var value)) throw new AuthProtocolException(); Require(value.Year is >= 2000 and <= 9998); return value; }
    internal static void Require(bool condition) { if (!condition) throw new AuthProtocolException(); }
}

internal sealed class AuthProtocolException : Exception;
