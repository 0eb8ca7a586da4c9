/*
 * Calls a SOAP service chosen at run time. It downloads the WSDL from uri, generates and compiles
 * a C# client in memory, builds it on a hand-made BasicHttpBinding, and invokes the operation
 * derived from contractName and metodo. The first three arguments are always user, pwd and env.
 * The rest come from extraParams, or from a parameter dialog when that is empty, and are echoed
 * into outFilters. Each stage appends to a text log, and most failures are caught per stage and
 * returned as a numbered "Fase" message carrying that log.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Windows.Forms;
using raldeVik;


namespace draneZa
{
    /// <summary>
    /// Holds no state: every call fetches metadata again and compiles a fresh assembly.
    /// </summary>
    public class ZProxy
    {
        /// <summary>
        /// ServiceCall
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="contractName"></param>
        /// <param name="user"></param>
        /// <param name="pwd"></param>
        /// <param name="env"></param>
        /// <param name="extraParams"></param>
        /// <param name="visualizer"></param>
        /// <param name="returnObject"></param>
        /// <param name="returnMessage"></param>
        /// <param name="outFilters"></param>
        /// <param name="proxyAuth">
        /// 
        /// <para>Per gli indirizzi https il valore viene passato al campo Security.Transport.ProxyCredentialType
        /// (System.ServiceModel.HttpProxyCredentialType):</para>
        /// <para>0 == Nessuna autenticazione su Proxy</para>
        /// <para>1 == Autenticazione su proxy di tipo Basic</para>
        /// <para>2 == Autenticazione su proxy di tipo Digest</para>
        /// <para>3 == Autenticazione su proxy di tipo NTLM</para>
        /// <para>4 == Autenticazione su proxy di tipo Windows</para>
        /// 
        /// <para>Il parametro può essere passato anche con segno negativo: in tal caso il valore viene decifrato con
        /// <code>num=-1*num-1</code> e in outFilters ogni filtro viene preceduto dal nome del parametro.</para>
        /// 
        /// </param>
        /// <param name="metodo"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="domain"></param>
        /// 
        /// <returns></returns>
        public static bool ServiceCall(string uri, string contractName, string user, string pwd, string env, string[] extraParams, FormVisualizer visualizer, out object returnObject, out string returnMessage, out string outFilters, int proxyAuth, string metodo = "_Query", string username = "", string password = "", string domain = "")
        {
            // variabili
            // indica se tutto è andato a buon fine
            bool result = true;

            // The log starts non-empty, so each append below adds a CRLF before its step text. It
            // reaches the caller only through the "Fase" messages built in the catch blocks. The
            // generator-error, compile-error and null-result branches set returnMessage without
            // it.
            string errorLog = "Log attività:";

            // Out values are set before any work, so every return path hands back null, an empty
            // message and empty filters unless a later step overwrites them.
            returnObject = null;
            returnMessage = "";
            outFilters = "";

            bool returnEncrypted = false;
            // Worked decoding: -1 becomes 0 and -5 becomes 4, so a negative value still picks one
            // of the five credential types and also turns on the name prefixes in outFilters.
            // Non-negative values pass through unchanged with the flag off.
            if (proxyAuth < 0)
            {
                returnEncrypted = true;
                proxyAuth = (-1 * proxyAuth) - 1;
            }

            // Every visualizer call in this method is null-checked, so passing null skips them
            // all; Populate runs before any network work.
            if (visualizer != null)
                visualizer.Populate(1, 0);

            // All size limits go to int.MaxValue and the send timeout to two hours, so large
            // replies and slow operations are not cut off by binding defaults. This binding later
            // replaces the binding of every imported endpoint, so its settings, not the WSDL's,
            // govern the call.
            var binding = new BasicHttpBinding()
            {
                MaxBufferPoolSize = int.MaxValue,
                MaxBufferSize = int.MaxValue,
                MaxReceivedMessageSize = int.MaxValue,
                SendTimeout = new TimeSpan(2, 0, 0)
            };

            // Reader quotas limit deserialization separately from message size, so they are raised
            // too; a low quota alone would still reject a large reply.
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            binding.ReaderQuotas.MaxDepth = int.MaxValue;
            binding.ReaderQuotas.MaxBytesPerRead = int.MaxValue;

            // Only an https uri gets transport security; for http, proxyAuth matters only through
            // its sign. Substring(0, 6) throws for a uri shorter than six characters, and like new
            // Uri below it sits outside the try, so that exception reaches the caller. A decoded
            // proxyAuth above 4 matches no case and leaves the default proxy credential type.
            if (uri.Substring(0, 6).ToLower() == "https:")
            {
                binding.Security.Mode = BasicHttpSecurityMode.Transport;
                switch (proxyAuth)
                {
                    case 0: binding.Security.Transport.ProxyCredentialType = System.ServiceModel.HttpProxyCredentialType.None; break;
                    case 1: binding.Security.Transport.ProxyCredentialType = System.ServiceModel.HttpProxyCredentialType.Basic; break;
                    case 2: binding.Security.Transport.ProxyCredentialType = System.ServiceModel.HttpProxyCredentialType.Digest; break;
                    case 3: binding.Security.Transport.ProxyCredentialType = System.ServiceModel.HttpProxyCredentialType.Ntlm; break;
                    case 4: binding.Security.Transport.ProxyCredentialType = System.ServiceModel.HttpProxyCredentialType.Windows; break;
                }
            }
            var uriB = new Uri(uri);
            // HttpGet fetches metadata with a plain GET on uri itself, so uri must be the address
            // that returns the WSDL, such as one ending in ?wsdl. The same string, with that
            // suffix removed, later becomes the service address.
            var mode = MetadataExchangeClientMode.HttpGet;

            errorLog += (!string.IsNullOrEmpty(errorLog) ? "\r\n" : "") + "Tentativo di istanziare un 'MetadataExchangeClient' per ottenere il file di metadati del servizio";
            // With ResolveMetadataReferences off, only the document at uri is read; schemas or
            // WSDL files it imports are not fetched for the import below.
            var mexClient = new MetadataExchangeClient(uriB, mode)
            {
                ResolveMetadataReferences = false,
            };
            errorLog += (!string.IsNullOrEmpty(errorLog) ? "\r\n" : "") + "'MetadataExchangeClient' istanziato";

            // Credentials are set only when username, password and domain are all non-empty. They
            // go to the metadata client alone, as HTTP credentials for the GET and SOAP user-name
            // credentials. The client created later receives only a binding and an address.
            if (!String.IsNullOrEmpty(username) && !String.IsNullOrEmpty(password) && !String.IsNullOrEmpty(domain))
            {
                errorLog += (!string.IsNullOrEmpty(errorLog) ? "\r\n" : "") + "Tentativo di settare le 'NetworkCredential' del proxy ";
                NetworkCredential myNetworkCredential = new NetworkCredential(username, password, domain);
                mexClient.HttpCredentials = myNetworkCredential;

                errorLog += (!string.IsNullOrEmpty(errorLog) ? "\r\n" : "") + "Tentativo di settare le 'SoapCredential' del proxy ";
                ClientCredentials myClientCreds = new ClientCredentials();
                myClientCreds.UserName.UserName = username;
                myClientCreds.UserName.Password = password;
                mexClient.SoapCredentials = myClientCreds;
            }
            MetadataSet metadata = null;
            // This try wraps everything from download to invocation. An exception no inner catch
            // handles is reported as "Fase 1", which in practice covers download, WSDL import,
            // code generation and compilation.
            try
            {
                errorLog += (!string.IsNullOrEmpty(errorLog) ? "\r\n" : "") + "Tentativo di ottenere il metadataSet ";
                // This is the network round trip: an unreachable host, a refused login or a reply
                // that is not metadata fails here and ends in Fase 1.
                metadata = mexClient.GetMetadata();



                errorLog += (!string.IsNullOrEmpty(errorLog) ? "\r\n" : "") + "Tentativo di leggere il metadataSet come WSDL ";
                var importer = new WsdlImporter(metadata);


                errorLog += (!string.IsNullOrEmpty(errorLog) ? "\r\n" : "") + "Lettura della collection dei contratti del WS ";
                // Contracts and endpoints are imported separately from the same WSDL and matched
                // by contract name below.
                var contracts = importer.ImportAllContracts();

                errorLog += (!string.IsNullOrEmpty(errorLog) ? "\r\n" : "") + "Lettura della collection dei ServiceEndPoints del WS ";
                var allEndpoints = importer.ImportAllEndpoints();

                errorLog += (!string.IsNullOrEmpty(errorLog) ? "\r\n" : "") + "Generazione dell'informationType per ogni contratto ";
                // The generator collects the code of every contract it is given into one
                // TargetCompileUnit. All of the service's contracts therefore land in the single
                // assembly compiled below, not only the one named by contractName.
                var scg = new ServiceContractGenerator();
                var endpointsForContracts = new Dictionary<string, IEnumerable<ServiceEndpoint>>();

                errorLog += (!string.IsNullOrEmpty(errorLog) ? "\r\n" : "") + "Per ogni contratto ... ";
                foreach (var contract in contracts)
                {
                    scg.GenerateServiceContractType(contract);

                    errorLog += (!string.IsNullOrEmpty(errorLog) ? "\r\n" : "") + "... ottenimento della lista di tutti gli endpoints ... ";
                    // Endpoints are grouped under their contract name. The later lookup uses
                    // contractName as the key, so contractName must equal one of these imported
                    // names. A repeated name just recomputes the same list.
                    endpointsForContracts[contract.Name] = allEndpoints.Where(se => se.Contract.Name == contract.Name).ToList();

                    errorLog += (!string.IsNullOrEmpty(errorLog) ? "\r\n" : "") + "e per ogni endpoint ... ";
                    foreach (var endpoint in endpointsForContracts[contract.Name])
                    {
                        errorLog += (!string.IsNullOrEmpty(errorLog) ? "\r\n" : "") + "... settaggio del binding e dell'indirizzo ";
                        // Every endpoint of every contract gets the shared binding and one
                        // address: uri with each "?WSDL" removed regardless of case. A uri ending
                        // in Service.svc?wsdl thus yields one ending in Service.svc, and port
                        // addresses declared in the WSDL go unused.
                        endpoint.Binding = binding;
                        var address = new EndpointAddress(System.Text.RegularExpressions.Regex.Replace(uri, @"\?WSDL", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
                        endpoint.Address = address;
                    }
                }

                // Generator errors stop the call before compilation; returnMessage holds a fixed
                // text without the log or the error details.
                if (scg.Errors.Count != 0)
                {
                    errorLog += (!string.IsNullOrEmpty(errorLog) ? "\r\n" : "") + "Ci sono stati errori nella chiamata del servizio";
                    result = false;
                    returnMessage = "Ci sono stati errori nella chiamata del servizio";
                }
                else
                {
                    errorLog += (!string.IsNullOrEmpty(errorLog) ? "\r\n" : "") + "Generazione di un codefile per il contratto";
                    var ccu = scg.TargetCompileUnit;

                    var opts = new CodeGeneratorOptions { BracingStyle = "C" };

                    errorLog += (!string.IsNullOrEmpty(errorLog) ? "\r\n" : "") + "Settaggio del code provider a C#";
                    // The generated code is compiled in memory against only System,
                    // System.ServiceModel and System.Runtime.Serialization. Generated types
                    // needing another assembly make the compiler report errors.
                    var codeDomProvider = CodeDomProvider.CreateProvider("C#");
                    errorLog += (!string.IsNullOrEmpty(errorLog) ? "\r\n" : "") + "Compilazione del codefile come assembly in memoria";
                    var cPar = new CompilerParameters(new[] { "System.dll", "System.ServiceModel.dll", "System.Runtime.Serialization.dll" })
                    {
                        GenerateInMemory = true
                    };

                    var cRes = codeDomProvider.CompileAssemblyFromDom(cPar, ccu);

                    // The Errors collection holds warnings as well as errors, so any entry at all
                    // fails the call here; the message gives no details.
                    if (cRes.Errors.Count > 0)
                    {
                        errorLog += (!string.IsNullOrEmpty(errorLog) ? "\r\n" : "") + "Ci sono stati degli errori durante la generazione del codice compilato";

                        result = false;
                        returnMessage = "Ci sono stati degli errori durante la generazione del codice compilato";
                    }
                    else
                    {
                        if (visualizer != null)
                            visualizer.Refresh("Ricerca Proxy", 1);

                        Type classType = null;
                        // Failures in finding the client type or its endpoint are reported as
                        // "Fase 2".
                        try
                        {
                            errorLog += (!string.IsNullOrEmpty(errorLog) ? "\r\n" : "") + "Tentativo di ottenere il proxy generato per lo specifico contratto";
                            // The client class is found by shape: a class implementing an
                            // interface whose simple name is contractName and also
                            // ICommunicationObject, which generated clients get through
                            // ClientBase. Interfaces are matched by name, ignoring namespace. If
                            // no class qualifies, First throws and the call ends in Fase 2.
                            classType = (from t in cRes.CompiledAssembly.GetTypes()
                                         where t.IsClass &&
                                               t.GetInterface(contractName) != null &&
                                               t.GetInterface(typeof(ICommunicationObject).Name) != null
                                         select t).First();

                            errorLog += (!string.IsNullOrEmpty(errorLog) ? "\r\n" : "") + "Assunzione del primo endpoint del servizio per il contratto";
                            // A contractName that is not a key throws KeyNotFoundException, and a
                            // contract without endpoints makes First throw; both end in Fase 2.
                            // Which endpoint comes first does not change the target, since all
                            // share one binding and address.
                            var se = endpointsForContracts[contractName].First();

                            object proxy = null;
                            try
                            {
                                if (visualizer != null)
                                    visualizer.Refresh("Generazione Istanza", 2);

                                errorLog += (!string.IsNullOrEmpty(errorLog) ? "\r\n" : "") + "Generazione dell'istanza del WS";
                                // The client is built through its (Binding, EndpointAddress)
                                // constructor, looked up by the class's simple name with
                                // case-sensitive matching. Any failure constructing it is reported
                                // as "Fase 3".
                                proxy = cRes.CompiledAssembly.CreateInstance(classType.Name,
                                                                             false,
                                                                             BindingFlags.CreateInstance,
                                                                             null,
                                                                             new object[] { se.Binding, se.Address },
                                                                             System.Globalization.CultureInfo.CurrentCulture,
                                                                             null);

                                // Errors while choosing the operation and building its arguments,
                                // including those reading the dialog's values, are reported as
                                // "Fase 4".
                                try
                                {
                                    if (visualizer != null)
                                        visualizer.Refresh("Stipulazione contratto", 3);

                                    errorLog += (!string.IsNullOrEmpty(errorLog) ? "\r\n" : "") + "Stipulazione del contratto, con ricerca del metodo, caricamento dei parametri del metodo ...";

                                    string mname = "";
                                    object[] parameterListClient = null;
                                    // The wanted name is contractName with every "WS" replaced by
                                    // metodo, so contractName OrdersWS with the default metodo
                                    // gives Orders_Query. Ordering by the boolean key puts false
                                    // before true, so a method with exactly that name is visited
                                    // before the _Run and _ExtractXML alternatives.
                                    var collMinfo = classType.GetMethods().OrderBy(m => m.Name != contractName.Replace("WS", metodo)).ToArray();
                                    foreach (var minfo in collMinfo)
                                    {
                                        // Three names are accepted, and the first match in sorted
                                        // order is taken. If only _Run and _ExtractXML exist, the
                                        // GetMethods order decides between them, and reflection
                                        // does not guarantee that order.
                                        if (minfo.Name == contractName.Replace("WS", metodo) || minfo.Name == contractName.Replace("WS", "_Run") || minfo.Name == contractName.Replace("WS", "_ExtractXML"))
                                        {
                                            mname = minfo.Name;

                                            var collPinfo = minfo.GetParameters();

                                            // The argument array has one slot per parameter; slots
                                            // not filled below are passed as null.
                                            parameterListClient = new object[collPinfo.Length];

                                            // The first three parameters always receive user, pwd
                                            // and env, so the matched method must take at least
                                            // three. With fewer, these assignments throw and the
                                            // call ends in Fase 4.
                                            parameterListClient[0] = user;
                                            parameterListClient[1] = pwd;
                                            parameterListClient[2] = env;

                                            if (collPinfo.Length > 3)
                                            {
                                                // A lone fourth parameter named m_bCount is set to
                                                // false without using extraParams or showing the
                                                // dialog.
                                                if ((collPinfo.Length == 4 && collPinfo[3].Name == "m_bCount"))
                                                {
                                                    parameterListClient[3] = false;
                                                }
                                                else
                                                {
                                                    bool includeCount = false;

                                                    // A single "-" means take every default without
                                                    // asking: it is replaced by nulls, one per remaining
                                                    // parameter, which the loop treats as empty values.
                                                    // With three remaining parameters named a, b and c,
                                                    // outFilters becomes "||", or "a=|b=|c=" when
                                                    // proxyAuth was negative. A null extraParams throws
                                                    // at Length and ends in Fase 4.
                                                    if (extraParams.Length == 1 && extraParams[0] == "-")
                                                    {
                                                        extraParams = new string[collPinfo.Length - 3];
                                                    }

                                                    // Values map by position: extraParams[i] goes to
                                                    // parameter i + 3. More values than parameters throw
                                                    // IndexOutOfRangeException (Fase 4), and fewer leave
                                                    // the trailing slots null. m_bCount is not special
                                                    // on this path, so it takes a value like any other
                                                    // parameter.
                                                    if (extraParams.Length != 0)
                                                    {
                                                        int paramCounter = 0;
                                                        foreach (String s in extraParams)
                                                        {
                                                            // The conversion is chosen by the parameter type's
                                                            // simple name: an exact "DateTime" for dates, a
                                                            // substring test for Double and Boolean. A nullable
                                                            // parameter reports Nullable`1, so it falls through
                                                            // to the string branch.
                                                            if (collPinfo[paramCounter + 3].ParameterType.Name == "DateTime")
                                                            {
                                                                // valore di default
                                                                DateTime? defVal = null;
                                                                // Empty text skips parsing; otherwise the text must
                                                                // match dd/MM/yyyy exactly, and a parse failure is
                                                                // swallowed, leaving defVal null.
                                                                if (!String.IsNullOrEmpty(s))
                                                                {
                                                                    System.Globalization.CultureInfo provider
                                                                      = new System.Globalization.CultureInfo("it-IT", true);
                                                                    try
                                                                    {
                                                                        defVal = new DateTime?(DateTime.ParseExact(s, "dd/MM/yyyy", provider));
                                                                    }
                                                                    catch
                                                                    {
                                                                    }
                                                                }

                                                                if (defVal != null)
                                                                {
                                                                    parameterListClient[paramCounter + 3] = defVal;
                                                                }
                                                                else
                                                                {
                                                                    // Empty or unparseable dates get the constant
                                                                    // fallback date below instead of null.
                                                                    System.Globalization.CultureInfo provider
                                                                      = new System.Globalization.CultureInfo("it-IT", true);
                                                                    try
                                                                    {
                                                                        parameterListClient[paramCounter + 3] = DateTime.ParseExact("01/01/1800", "dd/MM/yyyy", provider);
                                                                    }
                                                                    catch
                                                                    {
                                                                    }
                                                                }
                                                                // outFilters keeps the caller's text, not the
                                                                // converted value, with "|" between entries and none
                                                                // before the first. When proxyAuth was negative,
                                                                // each entry is prefixed with "name=". Values x and
                                                                // "" for parameters A and B give "x|" or "A=x|B=".
                                                                outFilters += (paramCounter == 0 ? "" : "|") + (returnEncrypted ? collPinfo[paramCounter + 3].Name + "=" : "") + s;
                                                            }
                                                            else
                                                              if (collPinfo[paramCounter + 3].ParameterType.Name.Contains("Double"))
                                                            {
                                                                // Empty text leaves a null argument. Other text goes
                                                                // through TryParse with the current culture, and its
                                                                // result is ignored, so text such as abc becomes 0.
                                                                if (String.IsNullOrEmpty(s))
                                                                    parameterListClient[paramCounter + 3] = null;
                                                                else
                                                                {
                                                                    double number;
                                                                    Double.TryParse(s, out number);
                                                                    parameterListClient[paramCounter + 3] = number;
                                                                }
                                                                outFilters += (paramCounter == 0 ? "" : "|") + (returnEncrypted ? collPinfo[paramCounter + 3].Name + "=" : "") + s;
                                                            }
                                                            else
                                                                if (collPinfo[paramCounter + 3].ParameterType.Name.Contains("Boolean"))
                                                            {
                                                                // Only "1" or "true" in any letter case gives true;
                                                                // other non-empty text gives false, and empty text
                                                                // leaves the slot null.
                                                                bool temp = false;
                                                                if (!String.IsNullOrEmpty(s))
                                                                {
                                                                    if (s == "1" || s.ToLower() == "true")
                                                                        temp = true;
                                                                    parameterListClient[paramCounter + 3] = temp;
                                                                }
                                                                outFilters += (paramCounter == 0 ? "" : "|") + (returnEncrypted ? collPinfo[paramCounter + 3].Name + "=" : "") + s;
                                                            }
                                                            else
                                                            {
                                                                // Any other type receives the raw string.
                                                                parameterListClient[paramCounter + 3] = s;
                                                                outFilters += (paramCounter == 0 ? "" : "|") + (returnEncrypted ? collPinfo[paramCounter + 3].Name + "=" : "") + s;
                                                            }

                                                            paramCounter++;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // An empty extraParams switches to asking the user.
                                                        // The grid gets one row per parameter after the
                                                        // first three, holding the name, a blank value and
                                                        // the type name. m_bCount is the exception: it gets
                                                        // no row and sets includeCount instead.
                                                        var dgv = new DataGridView();
                                                        dgv.Columns.Add("Nome", "Nome");
                                                        dgv.Columns.Add("Valore", "Valore");
                                                        dgv.Columns.Add("Tipo", "Tipo");

                                                        for (var i = 3; i < collPinfo.Length; i++)
                                                        {
                                                            if (collPinfo[i].Name != "m_bCount")
                                                                dgv.Rows.Add(new[] { collPinfo[i].Name, "", collPinfo[i].ParameterType.Name });
                                                            else
                                                                includeCount = true;
                                                        }

                                                        FormParameters frm = new FormParameters();
                                                        frm.DataGridViewPopulate(minfo.Name, dgv);

                                                        DialogResult dialogResult = frm.ShowDialog();
                                                        // OK reads the edited values back. Abort clears
                                                        // mname, so nothing is invoked and the method
                                                        // returns true with a null returnObject. Any other
                                                        // result, Cancel included, keeps mname, and the call
                                                        // goes ahead with the extra slots still null.
                                                        if (dialogResult == DialogResult.OK)
                                                        {
                                                            var paramCounter = 0;
                                                            // The grid is taken back from the form, and its rows
                                                            // are used in order starting at parameter index 3.
                                                            dgv = frm.DataGridViewGet();
                                                            foreach (DataGridViewRow row in dgv.Rows)
                                                            {
                                                                // The bound check ignores rows past the last
                                                                // parameter. Because m_bCount has no row, rows line
                                                                // up with parameters only while m_bCount is absent
                                                                // or last.
                                                                if (paramCounter + 3 < collPinfo.Length)
                                                                {
                                                                    if (collPinfo[paramCounter + 3].ParameterType.Name == "DateTime")
                                                                    {
                                                                        // valore di default
                                                                        DateTime? defVal = null;
                                                                        // Same date rules as the extraParams path, applied
                                                                        // to the Value column. A cell whose Value is null
                                                                        // makes ToString throw and ends in Fase 4.
                                                                        if (!String.IsNullOrEmpty(row.Cells[1].Value.ToString()))
                                                                        {
                                                                            System.Globalization.CultureInfo provider
                                                                              = new System.Globalization.CultureInfo("it-IT", true);
                                                                            try
                                                                            {
                                                                                defVal = new DateTime?(DateTime.ParseExact(row.Cells[1].Value.ToString(), "dd/MM/yyyy", provider));
                                                                            }
                                                                            catch
                                                                            {
                                                                            }
                                                                        }

                                                                        if (defVal != null)
                                                                        {
                                                                            parameterListClient[paramCounter + 3] = defVal;
                                                                        }
                                                                        else
                                                                        {
                                                                            System.Globalization.CultureInfo provider
                                                                              = new System.Globalization.CultureInfo("it-IT", true);
                                                                            try
                                                                            {
                                                                                parameterListClient[paramCounter + 3] = DateTime.ParseExact("01/01/1800", "dd/MM/yyyy", provider);
                                                                            }
                                                                            catch
                                                                            {
                                                                            }
                                                                        }
                                                                        outFilters += (paramCounter == 0 ? "" : "|") + (returnEncrypted ? collPinfo[paramCounter + 3].Name + "=" : "") + row.Cells[1].Value.ToString();
                                                                    }
                                                                    else
                                                                      if (collPinfo[paramCounter + 3].ParameterType.Name.Contains("Double"))
                                                                    {
                                                                        if (String.IsNullOrEmpty(row.Cells[1].Value.ToString()))
                                                                            parameterListClient[paramCounter + 3] = null;
                                                                        else
                                                                        {
                                                                            double number;
                                                                            Double.TryParse(row.Cells[1].Value.ToString(), out number);
                                                                            parameterListClient[paramCounter + 3] = number;
                                                                        }
                                                                        outFilters += (paramCounter == 0 ? "" : "|") + (returnEncrypted ? collPinfo[paramCounter + 3].Name + "=" : "") + row.Cells[1].Value.ToString();
                                                                    }
                                                                    else
                                                                        if (collPinfo[paramCounter + 3].ParameterType.Name.Contains("Boolean"))
                                                                    {
                                                                        bool temp = false;
                                                                        if (!String.IsNullOrEmpty(row.Cells[1].Value.ToString()))
                                                                        {
                                                                            if (row.Cells[1].Value.ToString() == "1" || row.Cells[1].Value.ToString().ToLower() == "true")
                                                                                temp = true;
                                                                            parameterListClient[paramCounter + 3] = temp;
                                                                        }
                                                                        outFilters += (paramCounter == 0 ? "" : "|") + (returnEncrypted ? collPinfo[paramCounter + 3].Name + "=" : "") + row.Cells[1].Value.ToString();
                                                                    }
                                                                    else
                                                                    {
                                                                        // Unlike the extraParams path, other types receive
                                                                        // the cell's object itself rather than a string.
                                                                        parameterListClient[paramCounter + 3] = row.Cells[1].Value;
                                                                        outFilters += (paramCounter == 0 ? "" : "|") + (returnEncrypted ? collPinfo[paramCounter + 3].Name + "=" : "") + row.Cells[1].Value.ToString();
                                                                    }
                                                                }
                                                                paramCounter++;
                                                            }

                                                            // Writes false into the last slot, treating m_bCount
                                                            // as the last parameter; this runs only when OK was
                                                            // chosen.
                                                            if (includeCount)
                                                            {
                                                                parameterListClient[collPinfo.Length - 1] = false;
                                                            }
                                                        }
                                                        else if (dialogResult == DialogResult.Abort)
                                                            mname = "";

                                                        // The form is closed and disposed only after its
                                                        // grid has been read; an exception while reading
                                                        // skips this.
                                                        frm.Close();
                                                        frm.Dispose();
                                                    }
                                                }
                                            }
                                            // Only the first matching method is used.
                                            break;
                                        }
                                    }

                                    // mname is empty when no name matched or the dialog was
                                    // aborted. The method then returns true with returnObject
                                    // null, so callers cannot rely on the return value alone.
                                    if (mname != "")
                                    {
                                        if (visualizer != null)
                                            visualizer.Refresh("Invocazione metodo", 4);

                                        errorLog += (!string.IsNullOrEmpty(errorLog) ? "\r\n" : "") + "Invocazione del metodo";
                                        try
                                        {
                                            // Reflection wraps an exception thrown inside the
                                            // call, such as a SOAP fault, in a
                                            // TargetInvocationException; that is why the catch
                                            // below appends the inner message.
                                            returnObject = classType.InvokeMember(mname,
                                                                                    BindingFlags.InvokeMethod,
                                                                                    null,
                                                                                    proxy,
                                                                                    parameterListClient);
                                            // A call that completes but returns null counts as a
                                            // failure, which includes any operation with no return
                                            // value.
                                            if (returnObject == null)
                                            {
                                                result = false;
                                                returnMessage = "L'invocazione del metodo non ha prodotto risultati";
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            result = false;
                                            // Every stage catch builds the same shape: "Fase" and
                                            // its number, CRLF, the message, " - ", the inner
                                            // message or nothing, CRLF, then the step log.
                                            returnMessage = "Fase 5\r\n" + ex.Message + " - " + (ex.InnerException != null ? ex.InnerException.Message : "") + "\r\n" + errorLog;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    result = false;
                                    returnMessage = "Fase 4\r\n" + ex.Message + " - " + (ex.InnerException != null ? ex.InnerException.Message : "") + "\r\n" + errorLog;
                                }
                            }
                            catch (Exception ex)
                            {
                                result = false;
                                returnMessage = "Fase 3\r\n" + ex.Message + " - " + (ex.InnerException != null ? ex.InnerException.Message : "") + "\r\n" + errorLog;
                            }
                        }
                        catch (Exception ex)
                        {
                            result = false;
                            returnMessage = "Fase 2\r\n" + ex.Message + " - " + (ex.InnerException != null ? ex.InnerException.Message : "") + "\r\n" + errorLog;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result = false;
                returnMessage = "Fase 1\r\n" + ex.Message + " - " + (ex.InnerException != null ? ex.InnerException.Message : "") + "\r\n" + errorLog;
            }
            // Reached only when no exception escaped; one thrown before the outer try, such as
            // from Substring or new Uri, skips this Hide call.
            if (visualizer != null)
                visualizer.Hide();

            // true means no attempted step failed, which includes the case where no operation was
            // invoked.
            return result;
        }
    }
}
