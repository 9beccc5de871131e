// Stand-in: substituto local das APIs Consulta Tributária (SOLNETOR, sob /api_2/) e VR Integração Fiscal
// (sob /VRIntegracaoFiscalAPI/), que não podem ser alcançadas nesta máquina. Responde só às rotas que
// ConsultaTributariaService chama, trabalhando sobre o que recebe; o estado fica em memória.
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.IdentityModel.Tokens;

ApiStandIn.Criar(args).Run();

public static class ApiStandIn
{
    // Regra de classificação pelo prefixo do NCM: cClassTrib e percentual de redução da CBS
    private static readonly (string Prefixo, string CClassTrib, string Reducao)[] RegrasNcm =
    {
        ("1006", "200003", "100.00"), // arroz
        ("0401", "200003", "100.00"), // leite
        ("1905", "200034", "60.00"),  // pães e biscoitos
        ("3004", "200013", "60.00"),  // medicamentos
    };

    public static WebApplication Criar(string[] args)
    {
        var app = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = Path.Combine(AppContext.BaseDirectory, "standin")
        }).Build();

        var config = app.Configuration;
        string usuario = config["Usuario"]!, senha = config["Senha"]!, tokenVr = config["TokenVR"]!, cnpjLoja = config["Cnpj"]!;
        var produtos = LerJson("produtos.json");
        var classificacoes = LerJson("classificacoes.json");
        var tokensSolnetor = new HashSet<string>();
        var chavesVr = new HashSet<string>();
        var lotes = new List<Lote>();

        IEnumerable<Lote> Pendentes() => lotes.Where(l => l.Posicao < l.Itens.Count);

        // -------------------- Consulta Tributária --------------------
        app.MapPost("/api_2/auth/login", (HttpRequest req) =>
        {
            try
            {
                var principal = new JwtSecurityTokenHandler().ValidateToken(req.Headers.Authorization.ToString(), new TokenValidationParameters
                {
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    IssuerSigningKey = new SymmetricSecurityKey(SHA256.HashData(Encoding.UTF8.GetBytes(senha)))
                }, out _);
                if (principal.FindFirst("usuario")?.Value != usuario)
                    return Results.Unauthorized();
            }
            catch (Exception)
            {
                return Results.Unauthorized();
            }

            string token = Guid.NewGuid().ToString("N");
            tokensSolnetor.Add(token);
            return Results.Ok(new { token });
        });

        var tributacao = app.MapGroup("/api_2/integracao/tributacao").AddEndpointFilter(ExigirToken(tokensSolnetor, ""));

        tributacao.MapPost("/enviaritens", (JsonArray itens) =>
        {
            lotes.Add(new Lote(lotes.Count + 1, itens.Select(i => Classificar(i!)).ToList()));
            return Results.Ok(new { error = false });
        });

        tributacao.MapGet("/consultalote", () =>
        {
            return Results.Ok(new { error = false, data = Pendentes().Select(l => new { lote = l.Numero, tamanho = l.Itens.Count, posicao = l.Posicao }).ToList() });
        });

        tributacao.MapGet("/buscalote", () =>
        {
            var lote = Pendentes().FirstOrDefault();
            return lote is null
                ? Results.Ok(new { error = false, lote = 0, posicao = 0, data = new List<JsonObject>() })
                : Results.Ok(new { error = false, lote = lote.Numero, posicao = lote.Itens.Count, data = lote.Itens.Skip(lote.Posicao).ToList() });
        });

        tributacao.MapPut("/confirmalote", (Confirmacao confirmacao) =>
        {
            var lote = lotes.FirstOrDefault(l => l.Numero == confirmacao.Lote);
            if (lote is null)
                return Results.NotFound();

            lote.Posicao = confirmacao.Posicao;
            return Results.Ok(new { error = false });
        });

        // -------------------- VR Integração Fiscal --------------------
        app.MapPost("/VRIntegracaoFiscalAPI/auth", (JsonObject corpo) =>
        {
            if (corpo["auth"]?["token"]?.GetValue<string>() != tokenVr)
                return Results.Unauthorized();

            string chave = Guid.NewGuid().ToString("N");
            chavesVr.Add(chave);
            return Results.Ok(new { retorno = new[] { chave } });
        });

        var vr = app.MapGroup("/VRIntegracaoFiscalAPI").AddEndpointFilter(ExigirToken(chavesVr, "Bearer "));

        vr.MapGet("/classificacaoTributaria", () => Results.Ok(new { retorno = classificacoes }));

        vr.MapPatch("/classificacaoTributaria/vincular", (Vinculo vinculo) =>
        {
            var classificacao = classificacoes.FirstOrDefault(c => c!["codigo"]!.GetValue<int>() == vinculo.CodigoClassificacaoTributaria);
            if (vinculo.Cnpj != long.Parse(cnpjLoja) || classificacao is null)
                return Results.BadRequest(new { info = "CNPJ ou classificação tributária desconhecidos." });

            foreach (var produto in produtos.Where(p => vinculo.CodigoProdutos.Contains(p!["codigo"]!.GetValue<int>())))
            {
                produto!["ibsClassTrib"] = classificacao["cClassTrib"]!.GetValue<string>();
                produto["pRedAliqCBS"] = vinculo.PercentualReducao.ToString(CultureInfo.InvariantCulture);
            }
            return Results.Ok(new { retorno = vinculo.CodigoProdutos.Count });
        });

        vr.MapGet("/v2/produtos", (string cnpj, int numeroPagina, int itensPorPagina) =>
        {
            var pagina = cnpj == cnpjLoja ? produtos.Skip((numeroPagina - 1) * itensPorPagina).Take(itensPorPagina).ToList() : new List<JsonNode?>();
            return Results.Ok(new { produtos = pagina });
        });

        return app;

        JsonArray LerJson(string arquivo) => JsonNode.Parse(
            File.ReadAllText(Path.Combine(app.Environment.ContentRootPath, arquivo)),
            documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip })!.AsArray();
    }

    // O item do lote como a API devolve: sem NCM não há cClassTrib; NCM fora da regra é tributação integral
    private static JsonObject Classificar(JsonNode produto)
    {
        string ncm = produto["impFederais"]?["codNcm"]?.GetValue<string>() ?? "";
        var ibscbs = new JsonObject();
        if (ncm != "")
        {
            var regra = RegrasNcm.FirstOrDefault(r => ncm.StartsWith(r.Prefixo));
            ibscbs["cClassTrib"] = regra.CClassTrib ?? "000001";
            ibscbs["CBS"] = new JsonObject { ["pRedAliq_CBS"] = regra.Reducao ?? "0.00" };
        }

        return new JsonObject
        {
            ["codProd"] = produto["codigo"]!.GetValue<int>(),
            ["descricao"] = produto["descricao"]?.GetValue<string>(),
            ["impFederais"] = new JsonObject { ["codNcm"] = ncm },
            ["IBSCBS"] = ibscbs
        };
    }

    // Rotas protegidas: o cabeçalho Authorization deve trazer um token emitido pelo login
    private static Func<EndpointFilterInvocationContext, EndpointFilterDelegate, ValueTask<object?>> ExigirToken(
        HashSet<string> emitidos, string prefixo)
        => async (contexto, proximo) =>
        {
            string valor = contexto.HttpContext.Request.Headers.Authorization.ToString();
            return valor.StartsWith(prefixo) && emitidos.Contains(valor[prefixo.Length..])
                ? await proximo(contexto)
                : Results.Unauthorized();
        };

    private sealed record Lote(int Numero, List<JsonObject> Itens)
    {
        public int Posicao { get; set; }
    }

    private sealed record Confirmacao(int Lote, int Posicao);

    private sealed record Vinculo(long Cnpj, int CodigoClassificacaoTributaria, decimal PercentualReducao, List<int> CodigoProdutos);
}
