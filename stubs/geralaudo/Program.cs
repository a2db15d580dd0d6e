// Stand-in for geralaudo, the lab system maker's report generator. Started with a log_gl id, it
// reads the ParametrosGeraLaudo JSON of that row, renders a plain PDF of the report from the
// database (exam, patient, release time) and writes it where the integration reads it:
// - as geralaudo, for one order item: the arquivos_integracao_clickvita row of the item gets the
//   PDF in Base64 and status PENDENTE_ENVIO (inserted if missing), the queue row PROCESSADO;
// - as its copy geralaudoConcatenar, for the items listed in smmnum: the order's BASE64 row of
//   arq_intconc_clickvita gets the PDF, and the order's rows status PROCESSADO.
// Then it marks the log_gl row concluded.
using Newtonsoft.Json.Linq;
using Npgsql;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

var ini = new PxLibrary.Util.Ini("c:\\smart\\smart.ini");
string[] servidor = ini.ProfileString("SMART", "ServerName", "").Split(':');
var builder = new NpgsqlConnectionStringBuilder
{
    Host = servidor[0],
    Username = ini.ProfileString("SMART", "UserId", ""),
    Password = ini.ProfileString("SMART", "LogPass", ""),
    Database = ini.ProfileString("SMART", "Database", "")
};
if (servidor.Length > 1)
{
    builder.Port = int.Parse(servidor[1]);
}
using var conexao = new NpgsqlConnection(builder.ConnectionString);
conexao.Open();

decimal idLog = decimal.Parse(args[0]);
var parametro = JObject.Parse((string)Executar("SELECT log_gl_dado FROM log_gl WHERE log_gl_id = @p0", idLog).First()[0]);
decimal serie = decimal.Parse((string)parametro["osmserie"]);
decimal os = decimal.Parse((string)parametro["osmnum"]);
string smmnum = (string)parametro["smmnum"];
decimal[] itens = smmnum.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => decimal.Parse(s.Trim())).ToArray();
bool concatenar = Path.GetFileName(Environment.ProcessPath).StartsWith("geralaudoConcatenar", StringComparison.OrdinalIgnoreCase);

var documento = new PdfDocument();
var fonte = new XFont("DejaVu Sans", 11);
foreach (decimal item in itens)
{
    foreach (object[] exame in Executar(
        "SELECT smk_nome, rcl_cod, pac_nome, rcl_dthr_lib FROM rcl LEFT JOIN smk ON smk_cod = rcl_cod AND smk_tipo = rcl_tpcod " +
        "LEFT JOIN pac ON pac_reg = rcl_pac WHERE rcl_osm_serie = @p0 AND rcl_osm = @p1 AND rcl_smm = @p2", serie, os, item))
    {
        var pagina = documento.AddPage();
        using var grafico = XGraphics.FromPdfPage(pagina);
        string[] linhas =
        {
            "Laudo " + serie + "/" + os + " item " + item,
            "Exame: " + exame[1] + " " + exame[0],
            "Paciente: " + exame[2],
            "Liberado em: " + exame[3]
        };
        for (int i = 0; i < linhas.Length; i++)
        {
            grafico.DrawString(linhas[i], fonte, XBrushes.Black, new XPoint(50, 60 + 20 * i));
        }
    }
}
if (documento.PageCount == 0)
{
    documento.AddPage();
}
using var ms = new MemoryStream();
documento.Save(ms, false);
string base64 = Convert.ToBase64String(ms.ToArray());

if (concatenar)
{
    Executar("UPDATE arq_intconc_clickvita SET status = 'PROCESSADO', dt_integracao = now() WHERE os_serie = @p0 AND os_num = @p1", serie, os);
    Executar("UPDATE arq_intconc_clickvita SET arquivo = @p0 WHERE os_serie = @p1 AND os_num = @p2 AND tipo = 'BASE64'", base64, serie, os);
}
else
{
    decimal item = itens[0];
    if (Executar("SELECT 1 FROM arquivos_integracao_clickvita WHERE os_serie = @p0 AND os_num = @p1 AND os_smm_num = @p2", serie, os, item).Count == 0)
    {
        Executar("INSERT INTO arquivos_integracao_clickvita (id_arquivo, os_serie, os_num, os_smm_num, rcl_cod, rcl_tpcod, os_str, pac, rcl_dthr_lib, dt_reg) " +
            "SELECT @p3, f.os_serie, f.os_num, f.os_smm_num, f.rcl_cod, f.rcl_tpcod, f.os_str, f.pac, r.rcl_dthr_lib, now() FROM fila_rcl_clickvita f " +
            "LEFT JOIN rcl r ON r.rcl_osm_serie = f.os_serie AND r.rcl_osm = f.os_num AND r.rcl_smm = f.os_smm_num AND r.rcl_cod = f.rcl_cod " +
            "WHERE f.os_serie = @p0 AND f.os_num = @p1 AND f.os_smm_num = @p2 LIMIT 1",
            serie, os, item, Guid.NewGuid().ToString("N").ToUpper());
    }
    Executar("UPDATE arquivos_integracao_clickvita SET arquivo = @p0, status = 'PENDENTE_ENVIO' WHERE os_serie = @p1 AND os_num = @p2 AND os_smm_num = @p3",
        base64, serie, os, item);
    Executar("UPDATE fila_rcl_clickvita SET status_fila = 'PROCESSADO' WHERE os_serie = @p0 AND os_num = @p1 AND os_smm_num = @p2", serie, os, item);
}
Executar("UPDATE log_gl SET log_gl_concluido = 1 WHERE log_gl_id = @p0", idLog);

List<object[]> Executar(string sql, params object[] valores)
{
    using var comando = new NpgsqlCommand(sql, conexao);
    for (int i = 0; i < valores.Length; i++)
    {
        comando.Parameters.AddWithValue("p" + i, valores[i]);
    }
    var linhas = new List<object[]>();
    using var leitor = comando.ExecuteReader();
    while (leitor.Read())
    {
        var linha = new object[leitor.FieldCount];
        leitor.GetValues(linha);
        linhas.Add(linha);
    }
    return linhas;
}
