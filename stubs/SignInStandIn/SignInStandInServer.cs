// A plain stand-in for the sign-in service (a sign-in service is not rebuilt here). On a loopback address
// it serves what JWT bearer sign-in reads from its authority: the OpenID discovery document and the public
// key of an RSA key it makes at start; and GET /token?sub=...&aud=... issues a token for that subject (none
// when sub is left out, as for a client) and audience, signed with that key, valid for an hour.
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace SignInStandIn;

public static class SignInStandInServer
{
    public static WebApplication Create(string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();

        var key = new RsaSecurityKey(RSA.Create(2048)) { KeyId = Guid.NewGuid().ToString("N") };
        var publicKey = key.Rsa.ExportParameters(false);
        string Issuer(HttpRequest request) => $"{request.Scheme}://{request.Host}";

        app.MapGet("/.well-known/openid-configuration", (HttpRequest request) => Results.Json(new Dictionary<string, object>
        {
            ["issuer"] = Issuer(request),
            ["jwks_uri"] = Issuer(request) + "/.well-known/jwks",
            ["token_endpoint"] = Issuer(request) + "/token",
            ["id_token_signing_alg_values_supported"] = new[] { SecurityAlgorithms.RsaSha256 }
        }));
        app.MapGet("/.well-known/jwks", () => Results.Json(new
        {
            keys = new[]
            {
                new
                {
                    kty = "RSA", use = "sig", alg = SecurityAlgorithms.RsaSha256, kid = key.KeyId,
                    n = Base64UrlEncoder.Encode(publicKey.Modulus), e = Base64UrlEncoder.Encode(publicKey.Exponent)
                }
            }
        }));
        app.MapGet("/token", (HttpRequest request, string? sub, string aud) => new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Issuer = Issuer(request),
            Audience = aud,
            Subject = new ClaimsIdentity(sub is null ? [] : [new Claim(JwtRegisteredClaimNames.Sub, sub)]),
            Expires = DateTime.UtcNow.AddHours(1),
            SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.RsaSha256)
        }));
        return app;
    }
}
