// Stand-in for the results portal: a small HTTP receiver on 127.0.0.1 with the two POST routes
// the INI names, /request (the ReceiverRequest header/information JSON) and /exam (header and
// exams). It keeps each body it receives as a file in the folder given, answers 200 when the
// body is whole and 400 with the ErroRequest JSON (timestamp, status, message, errors) naming
// what is missing otherwise.
//   portal [port] [folder]     (port 5599 and folder ./recebidos by default)
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

int porta = args.Length > 0 ? int.Parse(args[0]) : 5599;
string pasta = Path.GetFullPath(args.Length > 1 ? args[1] : "recebidos");
Directory.CreateDirectory(pasta);

// A released report (status L or R) must carry its PDF in data; other statuses come without it.
var requisicao = new[] { "header.id", "header.institution.unitID", "header.protocol.identifier", "header.patient.id", "header.patient.name", "information.report.status" };
var exame = new[] { "header.id", "header.institution.unitID", "exams[0].id", "exams[0].status" };

var ouvinte = new HttpListener();
ouvinte.Prefixes.Add($"http://127.0.0.1:{porta}/");
ouvinte.Start();
Console.WriteLine($"portal ouvindo em http://127.0.0.1:{porta}/ gravando em {pasta}");
while (true)
{
    var contexto = ouvinte.GetContext();
    string rota = contexto.Request.Url.AbsolutePath.Trim('/').ToLowerInvariant();
    string corpo = new StreamReader(contexto.Request.InputStream, Encoding.UTF8).ReadToEnd();
    var faltando = new List<string>();
    int status = 200;
    if (contexto.Request.HttpMethod != "POST" || (rota != "request" && rota != "exam"))
    {
        status = 404;
        faltando.Add("rota desconhecida: " + contexto.Request.HttpMethod + " /" + rota);
    }
    else
    {
        try
        {
            var json = JObject.Parse(corpo);
            string relatorio = rota == "request" ? "information.report" : "exams[0].information.report";
            var campos = new List<string>(rota == "request" ? requisicao : exame);
            if (new[] { "L", "R" }.Contains((string)json.SelectToken(rota == "request" ? "information.report.status" : "exams[0].status")))
            {
                campos.Add(relatorio + ".data");
            }
            foreach (string campo in campos)
            {
                var valor = json.SelectToken(campo);
                if (valor == null || valor.Type == JTokenType.Null || string.IsNullOrWhiteSpace(valor.ToString()))
                {
                    faltando.Add(campo + " is required");
                }
            }
        }
        catch (JsonException ex)
        {
            faltando.Add("invalid JSON: " + ex.Message);
        }
        status = faltando.Count == 0 ? 200 : 400;
        File.WriteAllText(Path.Combine(pasta, $"{DateTime.Now:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}-{rota}-{status}.json"), corpo);
    }
    string resposta = status == 200
        ? JsonConvert.SerializeObject(new { status = "OK" })
        : JsonConvert.SerializeObject(new { timestamp = DateTime.UtcNow.ToString("o"), status = status.ToString(), message = status == 404 ? "Not Found" : "Bad Request", errors = faltando });
    byte[] bytes = Encoding.UTF8.GetBytes(resposta);
    contexto.Response.StatusCode = status;
    contexto.Response.ContentType = "application/json";
    contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
    contexto.Response.Close();
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} POST /{rota} -> {status} {string.Join(", ", faltando)}");
}
