using System;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.IdentityModel.Tokens;

namespace LorviLor.Helpers
{
    public static class JwtHelper
    {
        /// <summary>
        /// Gera o JWT (HS256) de login na API SOLNETOR com as credenciais salvas.
        /// A chave é o SHA-256 da senha, para que qualquer senha dê uma chave de 256 bits.
        /// </summary>
        public static string GerarJwt()
        {
            // The file is read on every call, so a password saved a moment ago is used at once.
            var credenciais = new CredenciaisService().Carregar();
            var chave = new SymmetricSecurityKey(SHA256.HashData(Encoding.UTF8.GetBytes(credenciais.Senha)));

            // No issuer or audience is set, and the token expires five minutes after creation, in
            // UTC.
            var token = new JwtSecurityToken(
                claims: new[] { new Claim("usuario", credenciais.Usuario) },
                expires: DateTime.UtcNow.AddMinutes(5),
                signingCredentials: new SigningCredentials(chave, SecurityAlgorithms.HmacSha256));

            return new JwtSecurityTokenHandler().WriteToken(token);
        }
    }
}
