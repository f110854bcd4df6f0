// Stand-in for the licence server to which RegisterAddIn's /remove posts its deactivations (the setting
// LicenseServer in src/App.config). It knows no licence and always refuses.
// Start: mono LicenseServer.exe <port>; it listens on http://127.0.0.1:<port>/ and prints each form it refused.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

class LicenseServer
{
    static void Main(string[] args)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        listener.Start();
        while (true)
            Console.WriteLine(Refuse(listener.GetContext()));
    }

    // Answers one posted form (edd_action, item_name, license) with a refusal; returns the form.
    public static string Refuse(HttpListenerContext context)
    {
        string form = new StreamReader(context.Request.InputStream).ReadToEnd();
        Dictionary<string, string> fields = new Dictionary<string, string> { { "edd_action", "" }, { "item_name", "" }, { "license", "" } };
        foreach (string field in form.Split('&'))
        {
            string[] nameValue = field.Split(new[] { '=' }, 2);
            fields[WebUtility.UrlDecode(nameValue[0])] = nameValue.Length > 1 ? WebUtility.UrlDecode(nameValue[1]) : "";
        }
        string error = fields["license"] == "" ? "no license was given"
            : fields["edd_action"] != "deactivate_license" ? "edd_action '" + fields["edd_action"] + "' is not served here"
            : "license " + fields["license"] + " has no activation of " + fields["item_name"] + " to deactivate";

        byte[] answer = Encoding.UTF8.GetBytes("{\"success\":\"false\",\"license\":" + Quote(fields["license"])
            + ",\"item_name\":" + Quote(fields["item_name"]) + ",\"error\":" + Quote(error)
            + ",\"license_limit\":\"0\",\"expires\":\"\",\"activations_left\":\"0\"}");
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(answer, 0, answer.Length);
        context.Response.Close();
        return form;
    }

    static string Quote(string value)
    {
        return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
}
