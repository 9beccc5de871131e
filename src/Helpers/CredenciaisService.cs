/*
 * Keeps one Credenciais object in credenciais.json beside the executable. Loading a missing file,
 * or one whose JSON is null, gives empty credentials, and malformed JSON throws. Saving overwrites
 * the whole file with indented JSON.
 */
using System;
using System.IO;
using System.Text.Json;
using LorviLor.Models;

namespace LorviLor.Helpers
{
    /// <summary>
    /// Lê e grava as credenciais em credenciais.json, ao lado do executável.
    /// </summary>
    public class CredenciaisService
    {
        private static readonly string Caminho = Path.Combine(AppContext.BaseDirectory, "credenciais.json");

        public Credenciais Carregar()
        {
            if (!File.Exists(Caminho))
                return new Credenciais();

            return JsonSerializer.Deserialize<Credenciais>(File.ReadAllText(Caminho)) ?? new Credenciais();
        }

        public void Salvar(Credenciais credenciais)
        {
            File.WriteAllText(Caminho, JsonSerializer.Serialize(credenciais, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
