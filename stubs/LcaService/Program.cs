// Stand-in for the LCA web service the add-in talks to (sign-in, material database, special rules,
// upload, results, material details page). It answers exactly the calls ObdaTo.HttpTask makes, on
// 127.0.0.1 at the port given on the command line, with the data files beside it:
// lca-users.json, lca-resources.json (each resource with its kg CO2e for each unit it allows) and
// lca-rules.json. Run: mono LcaService.exe PORT
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace LcaService
{
    internal class Program
    {
        private static readonly string DataFolder = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly Dictionary<string, Tuple<string, DateTime>> Tokens = new Dictionary<string, Tuple<string, DateTime>>();

        /// <summary>The takeoffs uploaded, by user and file name.</summary>
        private static readonly Dictionary<string, byte[]> Takeoffs = new Dictionary<string, byte[]>();

        private static readonly string[] ResultHeaders = { "CLASS", "IFCMATERIAL", "RESULT_STATUS", "RESULT_ABSOLUTE", "RESULT_BY_VOLUME", "DATA_ID", "DATA_LABEL", "INTENSITY_QUINTILE", "ABSOLUTE_SHARE_QUINTILE", "WARNINGS", "THICKNESS" };

        private static int Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            listener.Start();
            Console.WriteLine("LCA service listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Answer(context.Request, context.Response);
                }
                catch (Exception e)
                {
                    Reply(context.Response, 500, "text/plain", e.Message);
                }
            }
        }

        private static void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            var path = request.Url.AbsolutePath.TrimEnd('/');
            if (path == "/api/login" && request.HttpMethod == "POST")
            {
                Login(request, response);
                return;
            }

            var resourceId = request.QueryString["resourceId"];
            var user = SignedIn(request.Headers["Authorization"]?.Replace("Bearer ", string.Empty) ?? request.QueryString["token"]);
            if (path == "/app/takeoffs" && user != null)
            {
                // The web app: the takeoffs this user has sent.
                Reply(response, 200, "text/plain", string.Join("\n", Takeoffs.Keys.Where(k => k.StartsWith(user + "/")).Select(k => k.Substring(user.Length + 1))));
                return;
            }

            if (!path.StartsWith("/api/") && !(path == "/app/resource" && resourceId != null))
            {
                Reply(response, 200, "text/html", "<html><body><h1>LCA partner</h1></body></html>");
                return;
            }

            if (user == null)
            {
                Reply(response, 401, "text/plain", "Authentication failed. Sign in again.");
                return;
            }

            var key = user + "/" + request.QueryString["fileName"];
            switch (path)
            {
                case "/api/resource_dump.json":
                    Reply(response, 200, "application/json", File.ReadAllText(Path.Combine(DataFolder, "lca-resources.json")));
                    break;
                case "/api/additionalSpecifications.json":
                    Reply(response, 200, "application/json", File.ReadAllText(Path.Combine(DataFolder, "lca-rules.json")));
                    break;
                case "/api/upload":
                    Upload(request, response, key);
                    break;
                case "/api/results":
                    if (Takeoffs.TryGetValue(key, out var takeoff))
                    {
                        Reply(response, 200, "application/vnd.ms-excel", Results(takeoff));
                    }
                    else
                    {
                        Reply(response, 404, "text/plain", "No takeoff of that name.");
                    }

                    break;
                case "/app/resource":
                    var resource = Resources().FirstOrDefault(r => (string)r["_id"] == resourceId);
                    if (resource == null)
                    {
                        Reply(response, 404, "text/plain", "No such resource.");
                    }
                    else
                    {
                        Reply(response, 200, "text/html", "<html><body><h1>" + WebUtility.HtmlEncode((string)resource["staticFullName"]) + "</h1><p>" + string.Join(", ", ((JObject)resource["kgCO2e"]).Properties().Select(p => p.Value + " kg CO2e/" + p.Name)) + "</p></body></html>");
                    }

                    break;
                default:
                    Reply(response, 404, "text/plain", "Not found.");
                    break;
            }
        }

        private static void Login(HttpListenerRequest request, HttpListenerResponse response)
        {
            string body;
            using (var reader = new StreamReader(request.InputStream))
            {
                body = reader.ReadToEnd();
            }

            var form = body.Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p.Length > 1 ? p[1] : string.Empty));
            var users = JArray.Parse(File.ReadAllText(Path.Combine(DataFolder, "lca-users.json")));
            var user = users.FirstOrDefault(u => (string)u["name"] == form["username"] && (string)u["password"] == form["password"]);
            if (user == null)
            {
                Reply(response, 401, "text/plain", "Wrong user name or password.");
                return;
            }

            var token = Guid.NewGuid().ToString("N");
            var expires = DateTime.UtcNow.AddMinutes((int)user["tokenMinutes"]);
            lock (Tokens)
            {
                Tokens[token] = Tuple.Create((string)user["name"], expires);
            }

            Reply(response, 200, "application/json", JsonConvert.SerializeObject(new { token, expires }));
        }

        /// <summary>The user of a valid, unexpired token, else null.</summary>
        private static string SignedIn(string token)
        {
            lock (Tokens)
            {
                return token != null && Tokens.TryGetValue(token, out var entry) && entry.Item2 > DateTime.UtcNow ? entry.Item1 : null;
            }
        }

        /// <summary>Keeps a takeoff as FillSheet writes it; a file that is not one is refused.</summary>
        private static void Upload(HttpListenerRequest request, HttpListenerResponse response, string key)
        {
            var bytes = new MemoryStream();
            request.InputStream.CopyTo(bytes);
            try
            {
                var header = Header(new XSSFWorkbook(new MemoryStream(bytes.ToArray())).GetSheetAt(0));
                if (!new[] { "CLASS", "MATERIAL", "QUANTITY", "QTY_TYPE" }.All(header.ContainsKey))
                {
                    throw new InvalidDataException();
                }
            }
            catch (Exception)
            {
                Reply(response, 400, "text/plain", "The file is not a material takeoff.");
                return;
            }

            Takeoffs[key] = bytes.ToArray();
            Reply(response, 200, "text/plain", "success");
        }

        /// <summary>
        /// Calculates a takeoff: a row's resource is its OCLID, else the resource named as its
        /// MATERIAL; the result is its QUANTITY times the resource's kg CO2e for its QTY_TYPE.
        /// </summary>
        private static byte[] Results(byte[] takeoff)
        {
            var sheet = new XSSFWorkbook(new MemoryStream(takeoff)).GetSheetAt(0);
            var header = Header(sheet);
            var resources = Resources();
            var rows = new List<object[]>();
            for (int i = 1; i <= sheet.LastRowNum; i++)
            {
                var row = sheet.GetRow(i);
                Func<string, ICell> cell = name => header.TryGetValue(name, out var c) ? row.GetCell(c) : null;
                string material = Text(cell("MATERIAL"));
                var resource = resources.FirstOrDefault(r => (string)r["_id"] == Text(cell("OCLID")))
                    ?? resources.FirstOrDefault(r => string.Equals((string)r["staticFullName"], material, StringComparison.OrdinalIgnoreCase));
                var unit = Text(cell("QTY_TYPE")).ToLowerInvariant().Replace("count", "unit");
                var factor = (double?)resource?["kgCO2e"]?[unit];
                var thickness = (Number(cell("THICKNESS_MM")) != 0 ? Number(cell("THICKNESS_MM")) : Number(cell("THICKNESS_IN"))).ToString(CultureInfo.InvariantCulture);
                if (factor == null)
                {
                    rows.Add(new object[] { Text(cell("CLASS")), material, "IGNORED", 0.0, 0.0, string.Empty, string.Empty, 0.0, 0.0, Text(cell("WARNINGS")), thickness });
                    continue;
                }

                var absolute = Number(cell("QUANTITY")) * factor.Value;
                var volume = Number(cell("VOLUME_M3"));
                rows.Add(new object[] { Text(cell("CLASS")), material, "OK", absolute, volume > 0 ? absolute / volume : 0.0, (string)resource["_id"], (string)resource["staticFullName"], 0.0, 0.0, Text(cell("WARNINGS")), thickness });
            }

            var calculated = rows.Where(r => (string)r[2] == "OK").ToList();
            Quintiles(calculated, 4, 7);
            Quintiles(calculated, 3, 8);

            var workbook = new HSSFWorkbook();
            var results = workbook.CreateSheet("Results");
            var headerRow = results.CreateRow(0);
            for (int c = 0; c < ResultHeaders.Length; c++)
            {
                headerRow.CreateCell(c).SetCellValue(ResultHeaders[c]);
            }

            for (int r = 0; r < rows.Count; r++)
            {
                var resultRow = results.CreateRow(r + 1);
                for (int c = 0; c < ResultHeaders.Length; c++)
                {
                    if (rows[r][c] is double d)
                    {
                        resultRow.CreateCell(c).SetCellValue(d);
                    }
                    else
                    {
                        resultRow.CreateCell(c).SetCellValue((string)rows[r][c]);
                    }
                }
            }

            var stream = new MemoryStream();
            workbook.Write(stream);
            return stream.ToArray();
        }

        /// <summary>Writes into column "to" the quintile of column "of", 1 for the highest fifth.</summary>
        private static void Quintiles(List<object[]> rows, int of, int to)
        {
            var ordered = rows.OrderByDescending(r => (double)r[of]).ToList();
            for (int i = 0; i < ordered.Count; i++)
            {
                ordered[i][to] = (double)(i * 5 / ordered.Count + 1);
            }
        }

        private static List<JToken> Resources() => JObject.Parse(File.ReadAllText(Path.Combine(DataFolder, "lca-resources.json")))["resources"].ToList();

        /// <summary>Header text, trimmed, to column index.</summary>
        private static Dictionary<string, int> Header(ISheet sheet) => sheet.GetRow(0).Cells.ToDictionary(c => c.StringCellValue.Trim(), c => c.ColumnIndex);

        private static string Text(ICell cell) => cell?.CellType == CellType.String ? cell.StringCellValue : string.Empty;

        private static double Number(ICell cell) => cell?.CellType == CellType.Numeric ? cell.NumericCellValue : 0;

        private static void Reply(HttpListenerResponse response, int status, string contentType, object body)
        {
            var bytes = body as byte[] ?? Encoding.UTF8.GetBytes((string)body);
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.OutputStream.Close();
        }
    }
}
