/*
 * Talks to two HTTP APIs: a remote one whose base address comes from the
 * ConsultaTributaria:BaseUrl setting, and a local one whose host comes from CredenciaisService.
 * LoginAsync must run first, because it stores TokenRetornado, and every remote call checks that
 * token through GarantirAutenticado and sends it as a raw Authorization header. On the remote side
 * the service lists batches, fetches a batch's items as raw JSON, confirms receipt by lote and
 * posicao, and posts local products in groups of 100. On the local side it reads tax
 * classifications and paged products, and links product codes to classifications, retrying each
 * send with a growing delay. A cached API key, refreshed on demand by ObterApiKeyAsync, is shared
 * by all local calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviLor.Helpers;
using LorviLor.Models;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Security.Claims;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;

/// <summary>
/// Keeps state between calls (login token, API key and its expiry), so one instance should serve a
/// whole login-fetch-send sequence.
/// </summary>
public class ConsultaTributariaService
{
     private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
    /// <summary>
    /// Built here rather than injected; remote endpoints use relative paths without a leading
    /// slash, so they resolve under the BaseUrl path.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Injected client whose BaseAddress is overwritten in the constructor; local endpoints start
    /// with "/", so they resolve against the host root.
    /// </summary>
    private readonly HttpClient _httpLocal;

    /// <summary>
    /// Cached bearer key for the local API; null until ObterApiKeyAsync first succeeds.
    /// </summary>
    private string? _apiKey;
    /// <summary>
    /// Local-clock time after which the cached key is no longer reused, set to 24 hours after it
    /// was obtained.
    /// </summary>
    private DateTime _apiKeyExpiracao;

    /// <summary>
    /// Set only by LoginAsync and sent as-is, with no "Bearer" prefix, on every remote request.
    /// </summary>
    public string? TokenRetornado { get; private set; }

    public ConsultaTributariaService(HttpClient httpLocal, Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        // A missing BaseUrl setting makes new Uri(null) throw ArgumentNullException, so the
        // service cannot be built without it. Relative paths keep the base path's last segment
        // only if the URL ends with "/".
        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(configuration["ConsultaTributaria:BaseUrl"]!)
        };

        _httpLocal = httpLocal;

        // Credentials are read once here; UrlApiVR is used as host (and optional port) behind a
        // fixed http scheme.
        var servico = new CredenciaisService();
        var credenciais = servico.Carregar();
        string baseLocal = $"http://{credenciais.UrlApiVR}";
        // HttpClient rejects a BaseAddress change after its first request, so the injected client
        // must not have been used before this constructor runs.
        _httpLocal.BaseAddress = new Uri(baseLocal);

        _configuration = configuration;
    }

    // -------------------- Métodos Principais --------------------
    public async Task LoginAsync()
    {
        // The JWT from JwtHelper goes straight into the Authorization header, without a scheme
        // prefix.
        string token = JwtHelper.GerarJwt();

        var request = new HttpRequestMessage(HttpMethod.Post, "auth/login");
        request.Headers.Add("Authorization", token);
        // The endpoint receives an empty JSON object as its body.
        request.Content = new StringContent("{}", Encoding.UTF8, "application/json");

        var response = await _httpClient.SendAsync(request);
        // Any non-2xx status throws a generic exception, and the response body is discarded.
        if (!response.IsSuccessStatusCode)
            throw new Exception("Falha ao autenticar na API.");

        var json = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(json);
        // The response must carry a top-level "token" property. A JSON null there sets
        // TokenRetornado to null, and later calls then fail in GarantirAutenticado.
        if (!doc.RootElement.TryGetProperty("token", out var t))
            throw new Exception("Token não retornado pela API.");

        TokenRetornado = t.GetString();
    }

    public async Task<List<LoteDisponivel>> ConsultarLotesAsync()
    {
        // Throws before any request is sent if LoginAsync has not stored a token.
        GarantirAutenticado();

        var request = new HttpRequestMessage(HttpMethod.Get, "integracao/tributacao/consultalote");
        request.Headers.Add("Authorization", TokenRetornado);

        var response = await _httpClient.SendAsync(request);
        if (!response.IsSuccessStatusCode)
            throw new Exception("Erro ao consultar lotes disponíveis.");

        var json = await response.Content.ReadAsStringAsync();
        // Case-insensitive matching lets "data" or "Data" fill the same property.
        var dados = JsonSerializer.Deserialize<ConsultaLoteResponse>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

        // A null body or missing data array yields an empty list rather than an error.
        return dados?.data ?? new List<LoteDisponivel>();
    }

    public async Task<LoteItensResponse> BuscarItensLoteAsync()
    {
        GarantirAutenticado();

        var req = new HttpRequestMessage(HttpMethod.Get, "integracao/tributacao/buscalote");
        req.Headers.Add("Authorization", TokenRetornado);

        var resp = await _httpClient.SendAsync(req);
        // On failure, the server's response body becomes the exception message.
        if (!resp.IsSuccessStatusCode) throw new Exception(await resp.Content.ReadAsStringAsync());

        var json = await resp.Content.ReadAsStringAsync();
        var result = JsonSerializer.Deserialize<LoteItensResponse>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

        // A missing or empty data array throws, so a successful return always holds at least one
        // item.
        if (result == null || result.data == null || result.data.Count == 0)
            throw new Exception("Nenhum item retornado no lote.");

        return result;
    }

    /// <summary>
    /// lote and posicao are expected to be the values from the LoteItensResponse that was fetched.
    /// The anonymous body serializes as {"lote":n,"posicao":n}.
    /// </summary>
    public async Task ConfirmarRecebimentoLoteAsync(int lote, int posicao)
    {
        GarantirAutenticado();

        var body = new { lote, posicao };
        var req = new HttpRequestMessage(HttpMethod.Put, "integracao/tributacao/confirmalote")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };
        req.Headers.Add("Authorization", TokenRetornado);

        var resp = await _httpClient.SendAsync(req);
        if (!resp.IsSuccessStatusCode) throw new Exception("Erro ao confirmar recebimento do lote.");
    }



    /// <summary>
    /// Reply from the local auth endpoint; ObterApiKeyAsync takes the first element of retorno as
    /// the API key.
    /// </summary>
    private class AuthResponse
{
    public string? dataHora { get; set; }
    public string? info { get; set; }
    public string?[]? retorno { get; set; }
}

 public async Task<List<ClassificacaoTributariaLocal>> BuscarClassificacoesLocaisAsync()
    {
        // Uses the cached key when it has more than 5 minutes left, otherwise authenticates again.
        string apiKey = await ObterApiKeyAsync();

        var request = new HttpRequestMessage(HttpMethod.Get, "/VRIntegracaoFiscalAPI/classificacaoTributaria");
        request.Headers.Add("Authorization", $"Bearer {apiKey}");

        var response = await _httpLocal.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            string err = await response.Content.ReadAsStringAsync();
            throw new Exception("Erro ao buscar classificações locais: " + err);
        }

        var json = await response.Content.ReadAsStringAsync();
        var resultado = JsonSerializer.Deserialize<ClassificacaoTributariaResponse>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

        // A reply without retorno gives an empty list, and every classified group in
        // EnviarParaClassificacaoAsync is then ignored.
        return resultado?.retorno ?? new List<ClassificacaoTributariaLocal>();
    }

    private class ClassificacaoTributariaResponse
    {
        public string? dataHora { get; set; }
        public string? info { get; set; }
        public List<ClassificacaoTributariaLocal>? retorno { get; set; }
    }

    /// <summary>
    /// codigo is the local id sent in the link request; cClassTrib is matched against each
    /// product's IBSCBS.cClassTrib.
    /// </summary>
    public class ClassificacaoTributariaLocal
    {
        public int codigo { get; set; }
        public string? cClassTrib { get; set; }
        public string? descricaoCClassTrib { get; set; }
        public string? cst { get; set; }
        public string? descricaoCst { get; set; }
        public string? percentualReducao { get; set; }
        public string? percentualDiferimento { get; set; }
    }

    /// <summary>
    /// Groups the JSON products by IBSCBS.cClassTrib, finds the local classification with the same
    /// code, and sends the group's codProd values in batches of 100 with retry. Returns the codProd
    /// of every product whose group had no code or no local match. Each product must have an
    /// integer codProd; without one, GetProperty or GetInt32 throws out of this method.
    /// </summary>
    public async Task<List<int>> EnviarParaClassificacaoAsync(List<JsonElement> produtos, int tentativas = 3)
    {
        // Lista para IDs de produtos ignorados
        List<int> idsIgnorados = new List<int>();

        // Busca todas as classificações tributárias locais
        var classificacoesLocais = await BuscarClassificacoesLocaisAsync();

        // Recupera CNPJ da loja do serviço de credenciais
        var servico = new CredenciaisService();
        // The CNPJ is loaded from the same credentials store as the local host.
        var credenciais = servico.Carregar();

        // Converte a string do CNPJ para number
        long.TryParse(credenciais.CnpjLoja, out long cnpj);

        // A missing IBSCBS or cClassTrib, a JSON null, or a non-string value all fall into the
        // "SEM_CLASSIFICACAO" group, because the catch covers both missing keys and wrong types.
        var grupos = produtos.GroupBy(p =>
       {
        try
        {
            return p.GetProperty("IBSCBS")
                    .GetProperty("cClassTrib")
                    .GetString() ?? "SEM_CLASSIFICACAO";
        }
        catch
        {
            return "SEM_CLASSIFICACAO";
        }
    }).ToList();

    foreach (var grupo in grupos)
    {
        string cClassTrib = grupo.Key;

        // Se não tiver classificação, pula o grupo
        if (cClassTrib == "SEM_CLASSIFICACAO")
        {
            // Adiciona os IDs dos produtos ignorados
            var produtosSemClass = grupo.Select(p => p.GetProperty("codProd").GetInt32()).ToList();
            idsIgnorados.AddRange(produtosSemClass);

            Console.WriteLine($"Ignorando {produtosSemClass.Count} produtos sem classificação.");
            continue;
        }

        // Exact, case-sensitive comparison; the first local entry with that code wins.
        var classificacaoLocal = classificacoesLocais.FirstOrDefault(c => c.cClassTrib == cClassTrib);
        if (classificacaoLocal == null)
        {
            // Classificação não encontrada localmente, adiciona IDs dos produtos ignorados
            var produtosIgnorados = grupo.Select(p => p.GetProperty("codProd").GetInt32()).ToList();
            // IDs from unmatched groups join the same list as unclassified ones, so the caller
            // gets one combined list of skipped products.
            idsIgnorados.AddRange(produtosIgnorados);

            Console.WriteLine($"Classificação '{cClassTrib}' não encontrada. Ignorando.");
            continue;
        }
            // Materialized once because the group is enumerated three times below.
            var produtosDoGrupo = grupo.ToList();

            // Percentual de redução de CBS
            decimal.TryParse(
                produtosDoGrupo
                    .Select(p =>
                    {
                        // The whole group shares the reduction from the first product with a
                        // non-blank pRedAliq_CBS. Because the catch yields "0", a product lacking
                        // that path counts as having a value, so a later product's value is never
                        // reached. "12.50" parses to 12.50 under the invariant culture; text that
                        // does not parse gives 0.
                        try { return p.GetProperty("IBSCBS").GetProperty("CBS").GetProperty("pRedAliq_CBS").GetString(); }
                        catch { return "0"; }
                    })
                    .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "0"
                , System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture
                , out decimal percentualReducao
            );

            // Lista de códigos de produto do grupo
            var codigosProduto = produtosDoGrupo.Select(p => p.GetProperty("codProd").GetInt32()).ToList();

            // Lista de NCMs distintos do grupo
            List<string> ncms = produtosDoGrupo
                .Select(p =>
                {
                    // Blank or missing NCMs are dropped and duplicates removed. Every batch of the
                    // group is sent the group's full NCM list, not only the NCMs of its own
                    // products.
                    try { return p.GetProperty("impFederais").GetProperty("codNcm").GetString(); }
                    catch { return null; }
                })
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct()
                .ToList()!;

            // A group of 250 codes is sent as batches of 100, 100 and 50, each as a separate
            // request.
            foreach (var lote in QuebrarEmLotes(codigosProduto, 100))
            {
                var body = new VinculoClassificacaoRequest
                {
                    cnpj = cnpj,
                    codigoClassificacaoTributaria = classificacaoLocal.codigo,
                    percentualReducao = percentualReducao,
                    percentualDiferimento = 0,
                    observacao = $"Atualização conforme Reforma Tributária 2026 - cClassTrib: {cClassTrib}",
                    codigoProdutos = lote,
                    ncms = ncms
                };

                // If a batch still fails after all attempts, the exception ends the method:
                // batches already sent stay linked, and the ignored-ID list is not returned.
                await EnviarComRetryAsync(body, tentativas);
            }
    }
        // Holds only skipped products; products in batches that were sent are not reported.
        return idsIgnorados;
    }

    // -------------------- API Key --------------------
    private async Task<string> ObterApiKeyAsync()
    {
        // Reuse requires more than 5 minutes of validity left, so a key that is about to expire is
        // renewed before a request rather than during it.
        if (!string.IsNullOrEmpty(_apiKey) && _apiKeyExpiracao > DateTime.Now.AddMinutes(5))
            return _apiKey;

        try
        {
            var servico = new CredenciaisService();
            // The stored TokenVR is exchanged for a short-lived API key.
            string tokenVR = servico.Carregar().TokenVR;

            var body = new { auth = new { token = tokenVR } };

            // This request carries no Authorization header; the token travels in the body as
            // {"auth":{"token":...}}.
            var request = new HttpRequestMessage(HttpMethod.Post, "/VRIntegracaoFiscalAPI/auth");
            request.Content = new StringContent(
                System.Text.Json.JsonSerializer.Serialize(body),
                System.Text.Encoding.UTF8,
                "application/json"
            );

            var response = await _httpLocal.SendAsync(request);
            string raw = await response.Content.ReadAsStringAsync();

            // Thrown inside the try, so the caller sees it wrapped with the "Erro ao obter API
            // Key" prefix.
            if (!response.IsSuccessStatusCode)
                throw new Exception("Falha na autenticação: " + raw);

            var jsonResponse = System.Text.Json.JsonSerializer.Deserialize<AuthResponse>(
                raw,
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }
            );

            // A null reply, a missing retorno or an empty array throws here, and the catch below
            // wraps the error.
            _apiKey = jsonResponse!.retorno![0];
            // Validity is assumed to be 24 hours from now on the local clock; the reply is not
            // read for an expiry.
            _apiKeyExpiracao = DateTime.Now.AddHours(24);

            return _apiKey!;
        }
        catch (Exception ex)
        {
            // Every failure, including network errors, is rethrown with the original as
            // InnerException.
            throw new Exception("Erro ao obter API Key: " + ex.Message, ex);
        }
    }

    // -------------------- Envio com Retry --------------------
    private async Task EnviarComRetryAsync(VinculoClassificacaoRequest body, int tentativas)
    {
        // With tentativas = 3: attempt 1 fails and waits 1 s, attempt 2 fails and waits 2 s,
        // attempt 3 fails and its exception escapes because the filter no longer matches. The
        // final throw is reached only when tentativas is below 1.
        int tentativa = 1;
        while (tentativa <= tentativas)
        {
            try
            {
                // The key is fetched on every attempt, so a key that expired during the delays
                // gets renewed.
                string apiKey = await ObterApiKeyAsync();
                var request = new HttpRequestMessage(HttpMethod.Patch, "/VRIntegracaoFiscalAPI/classificacaoTributaria/vincular");
                request.Headers.Add("Authorization", $"Bearer {apiKey}");
                request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

                var response = await _httpLocal.SendAsync(request);
                // Throws HttpRequestException on non-2xx, and the response body is not included in
                // the message.
                response.EnsureSuccessStatusCode();

                // codigoProdutos is never null here because it always comes from QuebrarEmLotes.
                Console.WriteLine($"Lote enviado com sucesso: {body.codigoProdutos!.Count} produtos.");
                return;
            }
            catch (Exception ex) when (tentativa < tentativas)
            {
                Console.WriteLine($"Tentativa {tentativa} falhou: {ex.Message}. Aguardando para tentar novamente...");
                await Task.Delay(1000 * tentativa);
            }
            tentativa++;
        }
        throw new Exception("Falha ao enviar lote para classificação tributária após todas as tentativas.");
    }
    // -------------------- Helpers --------------------
    private static IEnumerable<List<T>> QuebrarEmLotes<T>(List<T> lista, int tamanho)
    {
        for (int i = 0; i < lista.Count; i += tamanho)
            yield return lista.GetRange(i, Math.Min(tamanho, lista.Count - i));
    }

    private void GarantirAutenticado()
    {
        // A blank or whitespace-only token counts as not logged in.
        if (string.IsNullOrWhiteSpace(TokenRetornado))
            throw new Exception("Token não encontrado. Faça o login primeiro.");
    }

    /// <summary>
    /// data has the List&lt;JsonElement&gt; shape that EnviarParaClassificacaoAsync takes; lote and
    /// posicao match the parameters of ConfirmarRecebimentoLoteAsync.
    /// </summary>
    public class LoteItensResponse
    {
        public bool error { get; set; }
        public int lote { get; set; }
        public int posicao { get; set; }
        public List<JsonElement>? data { get; set; }
    }

    public class ConsultaLoteResponse
    {
        public bool error { get; set; }
        public List<LoteDisponivel>? data { get; set; }
    }

    /// <summary>
    /// One available batch as listed by ConsultarLotesAsync.
    /// </summary>
    public class LoteDisponivel
    {
        public int lote { get; set; }
        public int tamanho { get; set; }
        public int posicao { get; set; }
    }

    /// <summary>
    /// Serialized with the property names exactly as declared, so the JSON keys are lowercase as
    /// written here.
    /// </summary>
    public class VinculoClassificacaoRequest
    {
        public long cnpj { get; set; }
        public int codigoClassificacaoTributaria { get; set; }
        public decimal percentualReducao { get; set; }
        public decimal percentualDiferimento { get; set; }
        public string? observacao { get; set; }
        public List<int>? codigoProdutos { get; set; }
        public List<string>? ncms { get; set; }
    }

 /// <summary>
 /// Reads every local product for the store's CNPJ, 100 per page starting at page 1. With 250
 /// products, pages 1 and 2 return 100 each and page 3 returns 50, which stops the loop; with
 /// exactly 200, page 3 comes back empty and the loop breaks there.
 /// </summary>
 public async Task<List<ProdutoVrLocalItem>> BuscarProdutosVrLocalAsync()
{
    // One key is used for the whole paging loop and is not renewed between pages.
    string apiKey = await ObterApiKeyAsync();

    var servico = new CredenciaisService();
    var credenciais = servico.Carregar();
    string cnpj = credenciais.CnpjLoja;

    var todosProdutos = new List<ProdutoVrLocalItem>();
    int pagina = 1;
    bool hasMore = true;

    while (hasMore)
    {
     // The CNPJ string from the credentials goes into the query unparsed and unencoded.
     string endpoint = $"/VRIntegracaoFiscalAPI/v2/produtos?usaPaginacao=true&cnpj={cnpj}&numeroPagina={pagina}&itensPorPagina=100";

        var request = new HttpRequestMessage(HttpMethod.Get, endpoint);
        request.Headers.Add("Authorization", $"Bearer {apiKey}");

        var response = await _httpLocal.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            string err = await response.Content.ReadAsStringAsync();
            throw new Exception("Erro ao buscar produtos na API VR local: " + err);
        }

        var json = await response.Content.ReadAsStringAsync();
        var resultado = JsonSerializer.Deserialize<ProdutoVrLocalResponse>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

        // A null body, a missing produtos array or an empty page ends paging without an error.
        if (resultado?.produtos == null || resultado.produtos.Count == 0)
            break;

        todosProdutos.AddRange(resultado.produtos);

        // se retornou menos que a página completa, não tem mais
        hasMore = resultado.produtos.Count == 100;
        pagina++;
    }

    return todosProdutos;
}

/// <summary>
/// Maps each local product into the nested remote payload and posts it in batches of 100. Each
/// batch is retried with delays of 1 s, 2 s and so on; a batch that fails on its last attempt
/// throws and stops all later batches.
/// </summary>
public async Task<List<int>> EnviarLoteProdutosParaHmgAsync(List<ProdutoVrLocalItem> produtos, int tentativas = 3)
{
    
    GarantirAutenticado(); // Certifica que o token do HMG está válido

    List<int> idsComErro = new List<int>();

    // Divide em lotes de 100 produtos
    foreach (var lote in QuebrarEmLotes(produtos, 100))
    {
        // Null text fields get defaults: "" for codes, "0.00" for state percentages, "0.0" for
        // IBS/CBS/IS fields, "F" for the tipoTributacao fields and "00" for tipoItemSped.
        // codBarras is the first barcode when the list is non-empty and that barcode is not 0, and
        // the product codigo otherwise. For example, [0, 7891] gives codigo.
        var body = lote.Select(p => new
        {
           p.codigo,                                      // int
        descricao = p.descricao ?? "",                 // string
    codBarras = p.codigosBarras?.Any() == true && p.codigosBarras.First() != 0 && p.codigosBarras.First().ToString() != "SEMGTIN"
            ? p.codigosBarras.First()
            : p.codigo,
        impFederais = new
        {
            cstPisCofinsEntrada = p.cstPisCofinsEntrada ?? "",
            cstPisCofinsSaida = p.cstPisCofinsSaida ?? "",
            naturezaReceita = p.naturezaReceita ?? "",
            exTipi = p.exTipi,
            codNcm = p.codNcm ?? "",
            aliqIbpt = p.aliqIbpt,
            codCest = p.codCest ?? ""
        },
        impEstaduais = new
        {
            cstIcmsSaida = p.cstIcmsSaida ?? "",
            cstIcmsEntrada = p.cstIcmsEntrada ?? "",
            perMva = p.perMva ?? "0.00",
            perMvaInterestadual = p.perMvaInterestadual ?? "0.00",
            validadeMva = p.validadeMva,
            valorPauta = p.valorPauta ?? "0.00",
            validadePauta = p.validadePauta,
            aplicarReducaoSTSaida = p.aplicarReducaoSTSaida,
            aliqIcmsInterna = p.aliqIcmsInterna ?? "0.00",
            tipoItemSped = p.tipoItemSped ?? "00",
            perAliqNFSaida = p.perAliqNFSaida ?? "0.00",
            perAliqPDVSaida = p.perAliqPDVSaida ?? "0.00",
            perReducaoSaida = p.perReducaoSaida ?? "0.00",
            perReducaoEntrada = p.perReducaoEntrada ?? "0.00",
            perFcp = p.perFcp ?? "0.00",
            aliqIbptEstadual = p.aliqIbptEstadual,
            idInventario = p.idInventario,
            tipoTributacaoPDV = p.tipoTributacaoPDV ?? "F",
            tipoTributacaoNF = p.tipoTributacaoNF ?? "F",
            motivoDesoneracaoEntrada = p.motivoDesoneracaoEntrada ?? "",
            motivoDesoneracao = p.motivoDesoneracao ?? "",
            codBenefDesoneradoEntrada = p.codBenefDesoneradoEntrada ?? "",
            codBenefDesonerado = p.codBenefDesonerado ?? "",
            codBenefAjusteIncentivoCSTEntrada = p.codBenefAjusteIncentivoCSTEntrada ?? "",
            codBenefAjusteIncentivoCST = p.codBenefAjusteIncentivoCST ?? "",
            aliqIcmsDesoneradoEntrada = p.aliqIcmsDesoneradoEntrada ?? "0.00",
            aliqIcmsDesonerado = p.aliqIcmsDesonerado ?? "0.00",
            fot = p.fot ?? "0.00"
        },
        IBSCBS = new
        {
            ibsCst = p.ibsCst ?? "0.0",
            ibsClassTrib = p.ibsClassTrib ?? "0.0",
            IBSUF = new
            {
                pIBSUF = p.pIBSUF ?? "0.0",
                pRedAliqIBSUF = p.pRedAliqIBSUF ?? "0.0",
                pAliqEfetIBSUF = p.pAliqEfetIBSUF ?? "0.0"
            },
            IBSMun = new
            {
                pIBSMun = p.pIBSMun ?? "0.0",
                pRedAliqIBSMun = p.pRedAliqIBSMun ?? "0.0",
                pAliqEfetIBSMun = p.pAliqEfetIBSMun ?? "0.0"
            },
            CBS = new
            {
                pCBS = p.pCBS  ?? "9.0", // Garantir padrao de 9.0 caso nao tenha informação de tributação
                pRedAliqCBS = p.pRedAliqCBS ?? "0.0",
                pAliqEfetCBS = p.pAliqEfetCBS ?? "0.0"
            },
            IS = new
            {
                cstIS = p.cstIS ?? "0.0",
                classTribIS = p.classTribIS ?? "0.0",
                pIS = p.pIS ?? "0.0"
            }
        }
            }).ToList();

        // Tenta enviar lote para API HMG
        for (int tentativa = 1; tentativa <= tentativas; tentativa++)
        {
            // Same retry pattern as EnviarComRetryAsync, except that on success the loop is left
            // with break and the token is not refreshed between attempts.
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, "integracao/tributacao/enviaritens");
                request.Headers.Add("Authorization", TokenRetornado);
                // The whole batch is sent as one JSON array of product objects.
                request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

                var response = await _httpClient.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    string err = await response.Content.ReadAsStringAsync();
                    // Includes the server's error body so it appears in the retry log and in the
                    // final exception.
                    throw new Exception("API HMG retornou erro: " + err);
                }

                // Success ends this batch's attempts, and the loop goes on to the next batch.
                Console.WriteLine($"Lote de {lote.Count} produtos enviado com sucesso para HMG.");
                break;
            }
            catch (Exception ex) when (tentativa < tentativas)
            {
                Console.WriteLine($"Tentativa {tentativa} falhou: {ex.Message}. Aguardando...");
                // Waits 1 s after the first failure and 2 s after the second, growing linearly
                // with the attempt number.
                await Task.Delay(1000 * tentativa);
            }
        }
    }

    return idsComErro;
}
/// <summary>
/// Page reply from the local products endpoint; BuscarProdutosVrLocalAsync reads only produtos.
/// </summary>
private class ProdutoVrLocalResponse
{
    public string dataHora { get; set; }
    public string info { get; set; }
    public List<ProdutoVrLocalItem> produtos { get; set; }
}

/// <summary>
/// Product as returned by the local API. Tax values stay as strings and are copied into the remote
/// payload by EnviarLoteProdutosParaHmgAsync.
/// </summary>
public class ProdutoVrLocalItem
{
    public int codigo { get; set; }
    public string? descricao { get; set; }
    public string ean { get; set; }
    /// <summary>
    /// Barcodes must arrive as JSON numbers to deserialize into long values; the first one is used
    /// as codBarras when it is non-zero.
    /// </summary>
    public List<Int64> codigosBarras { get; set; }
    public string cstPisCofinsEntrada { get; set; }
    public string cstPisCofinsSaida { get; set; }
    public string naturezaReceita { get; set; }
    public string exTipi { get; set; }
    public string codNcm { get; set; }
    public string aliqIbpt { get; set; }
    public string codCest { get; set; }
    public string cstIcmsSaida { get; set; }
    public string cstIcmsEntrada { get; set; }
    public string perMva { get; set; }
    public string perMvaInterestadual { get; set; }
    public string validadeMva { get; set; }
    public string valorPauta { get; set; }
    public string validadePauta { get; set; }
    /// <summary>
    /// Copied to the payload as-is; a missing value deserializes to false.
    /// </summary>
    public bool aplicarReducaoSTSaida { get; set; }
    public string aliqIcmsInterna { get; set; }
    public string tipoItemSped { get; set; }
    public string perAliqNFSaida { get; set; }
    public string perAliqPDVSaida { get; set; }
    public string perReducaoSaida { get; set; }
    public string perReducaoEntrada { get; set; }
    public string perFcp { get; set; }
    public string aliqIbptEstadual { get; set; }
    public string idInventario { get; set; }
    public string tipoTributacaoPDV { get; set; }
    public string tipoTributacaoNF { get; set; }
    public string motivoDesoneracaoEntrada { get; set; }
    public string motivoDesoneracao { get; set; }
    public string codBenefDesoneradoEntrada { get; set; }
    public string codBenefDesonerado { get; set; }
    public string codBenefAjusteIncentivoCSTEntrada { get; set; }
    public string codBenefAjusteIncentivoCST { get; set; }
    public string aliqIcmsDesoneradoEntrada { get; set; }
    public string aliqIcmsDesonerado { get; set; }
    public string fot { get; set; }
    public string ibsCst { get; set; }
    public string ibsClassTrib { get; set; }
    public string pIBSUF { get; set; }
    public string pRedAliqIBSUF { get; set; }
    public string pAliqEfetIBSUF { get; set; }
    public string pIBSMun { get; set; }
    public string pRedAliqIBSMun { get; set; }
    public string pAliqEfetIBSMun { get; set; }
    public string pCBS { get; set; }
    public string pRedAliqCBS { get; set; }
    public string pAliqEfetCBS { get; set; }
    public string cstIS { get; set; }
    public string classTribIS { get; set; }
    public string pIS { get; set; }
}
}
