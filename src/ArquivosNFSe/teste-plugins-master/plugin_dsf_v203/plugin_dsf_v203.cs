/*
 * Translates the program's common NFS-e request and response model to and from an ABRASF 2.03 SOAP
 * web service, with one public method per operation: send a lot, consult a lot, consult by RPS,
 * consult by number range, and cancel. Each operation strips namespaces from the incoming XML,
 * deserializes it into the common request type, and copies it field by field into the service's
 * own types through a Converte* method. The result is serialized and sent by TransmiteMensagem,
 * which wraps it with Transmite. The reply is either deserialized and converted back, or rebuilt
 * as XML text from its elements. Settings looked up per provider CPF/CNPJ through
 * FunGenericas.BuscaComplementosConfigurador switch discount removal, CNAE completion, aliquot
 * scaling, number trimming, TLS and timeouts.
 */
using System;
using System.Net;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Linq;
using System.Linq;
using System.Collections.Generic;
using System.Net.Security;
using System.Security;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using nfsecomum;
using nfse_dsf_v203;
using nfsetipos;
using Funcoes;
using System.IO;

namespace plugins
{
    /// <summary>
    /// The only per-instance state is the protocolo field. Everything else an operation needs
    /// reaches it through parameters or through configurator lookups keyed by the provider's
    /// CPF/CNPJ.
    /// </summary>
    public class plugin_dsf_v203 : IPluginSolucao
    {
        /// <summary>
        /// Value that Versao hands back to the host.
        /// </summary>
        private const String VERSAONOVA = "2";
        private const String VERSAO = "v2 11/06/2026";
        /// <summary>
        /// Default namespace used in three places: by Serializa, when the lot request root is
        /// re-qualified before sending, and on the response roots that are built as strings.
        /// </summary>
        private const String NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";
        /// <summary>
        /// Sent unchanged inside the nfseCabecMsg CDATA section of every request, so every
        /// operation declares data version 2.03.
        /// </summary>
        private const String CABECALHO = "<cabecalho versao=\"2.03\"><versaoDados>2.03</versaoDados></cabecalho>";
        /// <summary>
        /// Written to ResponsavelRetencao whenever IssRetido is 1, both when building requests and
        /// when converting returned NFS-e.
        /// </summary>
        private const sbyte TOMADOR = 1;
        /// <summary>
        /// Last Protocolo value seen by ConverteEnviarLoteRpsResposta. It stays null until a lot
        /// response carrying a protocol has been converted by this instance.
        /// </summary>
        String protocolo;

        /// <summary>
        /// Returns VERSAONOVA through the ref parameter, not the longer VERSAO text.
        /// </summary>
        public void Versao(ref String versao)
        {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Fills both ref parameters with fixed endpoints. The homologation endpoint uses plain
        /// HTTP, so Transmite attaches no client certificate when it is used.
        /// </summary>
        public void RetornaURLs(ref String producao, ref String homologacao)
        {
            producao = "https://notafiscal.MUNICIPIO.UF.gov.br/notafiscal-abrasfv203-ws/NotaFiscalSoap?wsdl";
            homologacao = "http://200.201.194.78/WsNFe2/LoteRps.jws?wsdl";
        }

        /// <summary>
        /// The order of steps matters here. First the tpRetPisCofins check runs; if any RPS lacks
        /// the field, xmlRetorno already holds a fixed error and nothing is sent. Next the
        /// converted message is serialized and stripped of namespaces, so that the XPath-based
        /// removal helpers can match unqualified names. Last the namespace is put back on the root
        /// before transmission.
        /// </summary>
        public void EnviarLoteRps(String url, X509Certificate2 certificado, String xmlEnvio, ref String xmlRetorno)
        {
            // Namespaces are stripped first because Desserializa builds its serializer from the
            // target type alone. The incoming element names must therefore line up with that
            // type's unqualified mapping.
            BeltaroEnviarLoteRpsEnvio envio = Desserializa<BeltaroEnviarLoteRpsEnvio>(RemoverTodosNamespaces(xmlEnvio));
            if (!ValidaCampotpRetPisCofins(envio, ref xmlRetorno))
                return;

            // This lot CPF/CNPJ is the key for every configurator lookup in the operation. It is
            // also passed to the transport, which uses it for the TLS and timeout settings.
            String cnpj = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            //as tags sao removidas sem namespace, que volta a raiz antes do envio
            String xml = removerTagTomador(RemoverTodosNamespaces(Serializa(ConverteEnviarLoteRpsEnvio(envio))));
            // This is a second pass on the serialized text. removerTagsDesconto drops only the
            // first matching element, and only when its text is exactly "0.00", the invariant
            // format XmlSerializer writes for such a value.
            if (FunGenericas.BuscaComplementosConfigurador(cnpj, "naoEnviarDescontoIncodicionado").Equals("sim", StringComparison.OrdinalIgnoreCase))
                xml = removerTagsDesconto(xml, "DescontoIncondicionado");
            if (FunGenericas.BuscaComplementosConfigurador(cnpj, "naoEnviarDescontoCodicionado").Equals("sim", StringComparison.OrdinalIgnoreCase))
                xml = removerTagsDesconto(xml, "DescontoCondicionado");
            // The Replace only matches a root with no attributes, which is what
            // RemoverTodosNamespaces leaves behind. Putting the default namespace on the root
            // alone qualifies every descendant by inheritance.
            xml = xml.Replace("<EnviarLoteRpsEnvio>", "<EnviarLoteRpsEnvio xmlns=\"" + NAMESPACE + "\">");

            // A WebException from the transport is rethrown out of this method, so xmlRetorno is
            // left unchanged in that case.
            String resposta = TransmiteMensagem(url, certificado, "RecepcionarLoteRpsRequest", xml, cnpj);
            // The outputXML text is deserialized as the service type and converted to the common
            // response. The conversion also stores any Protocolo in the protocolo field.
            xmlRetorno = Serializa(ConverteEnviarLoteRpsResposta(Desserializa<nfse_dsf_v203.EnviarLoteRpsResposta>(resposta)));
        }

        /// <summary>
        /// Sends a lot query made of the provider identification and the protocol only, then
        /// converts the reply object back. No configurator flags affect this path.
        /// </summary>
        public void ConsultarLoteRps(String url, X509Certificate2 certificado, String xmlEnvio, ref String xmlRetorno)
        {
            BeltaroConsultarLoteRpsEnvio envio = Desserializa<BeltaroConsultarLoteRpsEnvio>(RemoverTodosNamespaces(xmlEnvio));
            String cnpj = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            String resposta = TransmiteMensagem(url, certificado, "ConsultarLoteRpsRequest", Serializa(ConverteConsultarLoteRpsEnvio(envio)), cnpj);
            xmlRetorno = Serializa(ConverteConsultarLoteRpsResposta(Desserializa<nfse_dsf_v203.ConsultarLoteRpsResposta>(resposta)));
        }

        /// <summary>
        /// The reply is not deserialized here. A literal substring test picks between building a
        /// CompNfse from the reply's elements and building a list of messages.
        /// </summary>
        public void ConsultarNfseRps(String url, X509Certificate2 certificado, String xmlEnvio, ref String xmlRetorno)
        {
            BeltaroConsultarNfseRpsEnvio envio = Desserializa<BeltaroConsultarNfseRpsEnvio>(RemoverTodosNamespaces(xmlEnvio));
            String cnpj = envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;
            String resposta = TransmiteMensagem(url, certificado, "ConsultarNfsePorRpsRequest", Serializa(ConverteConsultarNfseRpsEnvio(envio)), cnpj);
            // The test needs an unprefixed "<CompNfse>" tag with no attributes. A reply that
            // writes the element any other way takes the message branch.
            if (resposta.Contains("<CompNfse>"))
                xmlRetorno = "<ConsultarNfseRpsResposta xmlns=\"" + NAMESPACE + "\">" + MontaCompNfse(resposta, cnpj) + "</ConsultarNfseRpsResposta>";
            else
                xmlRetorno = "<ConsultarNfseRpsResposta xmlns=\"" + NAMESPACE + "\"><ListaMensagemRetorno>" + montaMensagemRetorno(resposta, cnpj) + "</ListaMensagemRetorno></ConsultarNfseRpsResposta>";
        }

        /// <summary>
        /// Range query. Depending on formataNumero, ConverteConsultarNfseEnvio may shorten the
        /// start and end numbers before they are sent.
        /// </summary>
        public void ConsultarNfse(String url, X509Certificate2 certificado, String xmlEnvio, ref String xmlRetorno)
        {
            BeltaroConsultarNfseEnvio envio = Desserializa<BeltaroConsultarNfseEnvio>(RemoverTodosNamespaces(xmlEnvio));
            // The provider CPF/CNPJ used as the configurator key is taken from the range request's
            // Prestador.
            String cnpj = envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item;
            String resposta = TransmiteMensagem(url, certificado, "ConsultarNfsePorFaixaRequest", Serializa(ConverteConsultarNfseEnvio(envio)), cnpj);
            xmlRetorno = Serializa(ConverteConsultarNfseResposta(Desserializa<nfse_dsf_v203.ConsultarNfseFaixaResposta>(resposta)));
        }

        /// <summary>
        /// Cancellation. Success is detected by a literal "&lt;RetCancelamento&gt;" in the reply
        /// text, and the success response is then rebuilt from individual elements rather than
        /// deserialized.
        /// </summary>
        public void CancelarNfse(String url, X509Certificate2 certificado, String xmlEnvio, ref String xmlRetorno)
        {
            BeltaroCancelarNfseEnvio envio = Desserializa<BeltaroCancelarNfseEnvio>(RemoverTodosNamespaces(xmlEnvio));
            // Here the configurator key is the CPF/CNPJ inside the NFS-e identification of the
            // cancellation request.
            String cnpj = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            // The request is converted with ConverteCancelarNfseEnvio, which may shorten the NFS-e
            // number according to formataNumero.
            String resposta = TransmiteMensagem(url, certificado, "CancelarNfseRequest", Serializa(ConverteCancelarNfseEnvio(envio)), cnpj);
            if (resposta.Contains("<RetCancelamento>"))
            {
                // TrataRespostaCancelarNfse never throws: any failure while reading the reply
                // becomes an E99 message response.
                xmlRetorno = TrataRespostaCancelarNfse(resposta, cnpj);
                return;
            }
            // Failure path. The parser is given no resolver, so no external entities or DTDs are
            // fetched while loading the reply.
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(resposta);
            String mensagens;
            // Collects MensagemRetorno elements in any namespace. A reply with none produces an
            // empty ListaMensagemRetorno element.
            ConverteListaMensagemRetorno(doc.GetElementsByTagName("MensagemRetorno", "*"), out mensagens);
            xmlRetorno = "<CancelarNfseResposta xmlns=\"" + NAMESPACE + "\"><ListaMensagemRetorno>" + mensagens + "</ListaMensagemRetorno></CancelarNfseResposta>";
        }


        /// <summary>
        /// Certificate callback for the server. It logs the subject name and accepts the connection
        /// only when the platform reported no SSL policy errors.
        /// </summary>
        private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Builds the service's lot request from the common one. Configurator flags are read once
        /// per call, except enviaAliquota, which is read again for each RPS. Index j walks the RPS
        /// list and the ComplementoServicos list in step, so both must line up with QuantidadeRps.
        /// </summary>
        public nfse_dsf_v203.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(BeltaroEnviarLoteRpsEnvio orig)
        {
            //VERIFICANDO VALORES DE COMPLEMENTOSCONFIGURADOR
            string divideAliquotaPor100 = FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "divideAliquotaPor100");
            // These three flags are compared later with a case-insensitive "sim"; any other value,
            // including an empty one, leaves the default behaviour.
            string naoEnviarValorIss = FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "naoEnviarValorIss");
            string naoEnviarDescontoIncodicionado = FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "naoEnviarDescontoIncodicionado");
            string naoEnviarDescontoCodicionado = FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "naoEnviarDescontoCodicionado");
           
            nfse_dsf_v203.EnviarLoteRpsEnvio dest = new nfse_dsf_v203.EnviarLoteRpsEnvio();
            dest.LoteRps = new nfse_dsf_v203.tcLoteRps();
            dest.LoteRps.NumeroLote = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
            dest.LoteRps.CpfCnpj = new nfse_dsf_v203.tcCpfCnpj();
            dest.LoteRps.CpfCnpj.ItemElementName = (orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf) ? nfse_dsf_v203.ItemChoiceType.Cpf : nfse_dsf_v203.ItemChoiceType.Cnpj;
            dest.LoteRps.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            dest.LoteRps.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            dest.LoteRps.QuantidadeRps = orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;
            // The array is sized from the declared QuantidadeRps, not from the source list. If
            // QuantidadeRps is larger than the source list, the loop throws
            // IndexOutOfRangeException; if it is smaller, the trailing RPS are not sent.
            dest.LoteRps.ListaRps = new nfse_dsf_v203.tcDeclaracaoPrestacaoServico[dest.LoteRps.QuantidadeRps];

            // completaCNAE tolerates any casing and surrounding spaces. informaCNAE is used raw:
            // any non-empty text takes precedence over completion.
            bool completaCnae = FunGenericas.BuscaComplementosConfigurador(dest.LoteRps.CpfCnpj.Item, "completaCNAE").Trim().ToLower().Equals("sim");
            string enviaCNAE = FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "informaCNAE");
            for (int j = 0; j < dest.LoteRps.QuantidadeRps; j++)
            {
                dest.LoteRps.ListaRps[j] = new nfse_dsf_v203.tcDeclaracaoPrestacaoServico();
                dest.LoteRps.ListaRps[j].InfDeclaracaoPrestacaoServico = new nfse_dsf_v203.tcInfDeclaracaoPrestacaoServico();

                nfse_dsf_v203.tcInfDeclaracaoPrestacaoServico declaracaoDest = dest.LoteRps.ListaRps[j].InfDeclaracaoPrestacaoServico;
                nfsetipos.tcInfDeclaracaoPrestacaoServico declaracaoOrig = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[j].InfDeclaracaoPrestacaoServico;

                //RPS
                declaracaoDest.Rps = new nfse_dsf_v203.tcInfRps();
                // Rps, Servico, Prestador and Tomador are each created fresh for each RPS before
                // their fields are copied from the source declaration.
                nfse_dsf_v203.tcInfRps destRps = declaracaoDest.Rps;
                nfsetipos.tcInfRps origRps = declaracaoOrig.Rps;

                // Competencia is copied unchanged. DataEmissao comes from the RPS identification
                // block below.
                declaracaoDest.Competencia = declaracaoOrig.Competencia;

                //Servicos
                declaracaoDest.Servico = new nfse_dsf_v203.tcDadosServico();
                nfse_dsf_v203.tcDadosServico dadosServicoDest = declaracaoDest.Servico;
                nfsetipos.tcDadosServico dadosServicoOrig = declaracaoOrig.Servico;

                destRps.Id = origRps.Id;
                destRps.IdentificacaoRps = new nfse_dsf_v203.tcIdentificacaoRps();

                destRps.IdentificacaoRps.Numero = origRps.IdentificacaoRps.Numero;
                destRps.IdentificacaoRps.Serie = origRps.IdentificacaoRps.Serie;
                destRps.IdentificacaoRps.Tipo = origRps.IdentificacaoRps.Tipo;
                destRps.DataEmissao = origRps.DataEmissao;
  
                destRps.Status = origRps.Status;
                // RpsSubstituido is always null, so no substitution data from the source reaches
                // the service.
                destRps.RpsSubstituido = null;

                // The Specified flag is copied alongside RegimeEspecialTributacao so that
                // XmlSerializer emits the element only when the source marked it as present.
                declaracaoDest.RegimeEspecialTributacaoSpecified = declaracaoOrig.RegimeEspecialTributacaoSpecified;

                declaracaoDest.RegimeEspecialTributacao = declaracaoOrig.RegimeEspecialTributacao;
                declaracaoDest.OptanteSimplesNacional = declaracaoOrig.OptanteSimplesNacional;
                declaracaoDest.IncentivoFiscal = declaracaoOrig.IncentivoFiscal;

                // Each monetary value is copied together with its Specified flag, so the
                // serialized request carries exactly the optional elements the source carried,
                // until the overrides below change them.
                dadosServicoDest.Valores = new nfse_dsf_v203.tcValoresDeclaracaoServico();
                nfse_dsf_v203.tcValoresDeclaracaoServico valoresDest = dadosServicoDest.Valores;
                nfsetipos.tcValoresDeclaracaoServico valoresOrig = dadosServicoOrig.Valores;
                valoresDest.ValorServicos = valoresOrig.ValorServicos;

                valoresDest.ValorDeducoes = valoresOrig.ValorDeducoes;
                valoresDest.ValorDeducoesSpecified = valoresOrig.ValorDeducoesSpecified;
                valoresDest.ValorPis = valoresOrig.ValorPis;
                valoresDest.ValorPisSpecified = valoresOrig.ValorPisSpecified;
                valoresDest.ValorCofins = valoresOrig.ValorCofins;
                valoresDest.ValorCofinsSpecified = valoresOrig.ValorCofinsSpecified;
                valoresDest.ValorInss = valoresOrig.ValorInss;
                valoresDest.ValorInssSpecified = valoresOrig.ValorInssSpecified;
                valoresDest.ValorIr = valoresOrig.ValorIr;
                valoresDest.ValorIrSpecified = valoresOrig.ValorIrSpecified;
                valoresDest.ValorCsll = valoresOrig.ValorCsll;
                valoresDest.ValorCsllSpecified = valoresOrig.ValorCsllSpecified;
                valoresDest.OutrasRetencoes = valoresOrig.OutrasRetencoes;
                valoresDest.OutrasRetencoesSpecified = valoresOrig.OutrasRetencoesSpecified;
                valoresDest.ValorIss = valoresOrig.ValorIss;
                // ValorIss is emitted unless naoEnviarValorIss is "sim" in any case. The source's
                // own ValorIssSpecified is not consulted.
                valoresDest.ValorIssSpecified = naoEnviarValorIss.Equals("sim", StringComparison.OrdinalIgnoreCase) ? false : true;
                // Whether Aliquota is emitted depends only on enviaAliquota. When that flag is not
                // "sim", the aliquot is left out even if it is nonzero.
                valoresDest.Aliquota = valoresOrig.Aliquota;
                //*** ENVIAR TAG DE ALIQUOTA QUANDO CLIENTE TRIBUTA EM ZERO
                if (FunGenericas.BuscaComplementosConfigurador(dest.LoteRps.CpfCnpj.Item, "enviaAliquota").Trim().ToLower().Equals("sim"))
                {
                    // With enviaAliquota set, the element is written even for a zero aliquot, so
                    // the service always receives the tag.
                    valoresDest.AliquotaSpecified = true;
                }
                else
                {
                    valoresDest.AliquotaSpecified = false;
                }

                // This flag must be exactly lowercase "sim", with no trimming. The division uses
                // the source value, so it happens once: a source Aliquota of 5 is sent as 0.05.
                if (divideAliquotaPor100.Equals("sim"))
                    valoresDest.Aliquota = DivideAliquotaPor100(valoresOrig.Aliquota);

                // Both discounts are first copied with their source flags. The two checks below
                // can only turn emission off, never on.
                valoresDest.DescontoIncondicionado = valoresOrig.DescontoIncondicionado;
                valoresDest.DescontoIncondicionadoSpecified = valoresOrig.DescontoIncondicionadoSpecified;
                valoresDest.DescontoCondicionado = valoresOrig.DescontoCondicionado;
                valoresDest.DescontoCondicionadoSpecified = valoresOrig.DescontoCondicionadoSpecified;

                //VALIDA SE PARAMETRO NAO ENVIAR DESCONTO ESTA HABILITADO, CASO POSITIVO NAO ENVIARA O CAMPO NA TAG
                if (naoEnviarDescontoCodicionado.Equals("sim", StringComparison.OrdinalIgnoreCase) && (string.IsNullOrEmpty(valoresDest.DescontoCondicionado.ToString()) || valoresDest.DescontoCondicionado.ToString().Equals("0,00", StringComparison.OrdinalIgnoreCase)))
                {
                    // The zero test uses decimal.ToString() under the current culture, so it
                    // matches "0,00" only where the decimal separator is a comma and the value
                    // carries two decimals. A discount held as 0m prints "0" and keeps its element
                    // here; it is handled later by removerTagsDesconto after serialization.
                    valoresDest.DescontoCondicionadoSpecified = false;
                }

                //VALIDA SE PARAMETRO NAO ENVIAR DESCONTO ESTA HABILITADO, CASO POSITIVO NAO ENVIARA O CAMPO NA TAG
                if (naoEnviarDescontoIncodicionado.Equals("sim", StringComparison.OrdinalIgnoreCase) && (string.IsNullOrEmpty(valoresDest.DescontoIncondicionado.ToString()) || valoresDest.DescontoIncondicionado.ToString().Equals("0,00", StringComparison.OrdinalIgnoreCase)))
                {
                    // Same rule for the unconditional discount, driven by
                    // naoEnviarDescontoIncodicionado.
                    valoresDest.DescontoIncondicionadoSpecified = false;
                }

                //verifica se o valor pis e cofins somente deve ser enviado quando RetPIS = 1
                bool retemPis = DeveReterPisCofins(declaracaoOrig);

                // When DeveReterPisCofins returns false, both values are zeroed and omitted
                // whatever the source held. For example, tpRetPisCofins "2" with ValorPis 15.00
                // sends no ValorPis element at all.
                if (!retemPis)
                {
                    valoresDest.ValorPis = 0.00m;
                    valoresDest.ValorPisSpecified = false;
                    valoresDest.ValorCofins = 0.00m;
                    valoresDest.ValorCofinsSpecified = false;
                }


                // IssRetido is copied unchanged, and it then decides whether the service receives
                // a ResponsavelRetencao element.
                dadosServicoDest.IssRetido = dadosServicoOrig.IssRetido;

                //Em caso de iss retido envia-se o responsavel 1 (Tomador do serviço).
                if (dadosServicoDest.IssRetido == 1)
                {
                    // A retained ISS always names TOMADOR as the party responsible. For any other
                    // IssRetido value, ResponsavelRetencaoSpecified is false and the element is
                    // omitted.
                    dadosServicoDest.ResponsavelRetencao = TOMADOR;
                    dadosServicoDest.ResponsavelRetencaoSpecified = true;
                }
                else
                {
                    dadosServicoDest.ResponsavelRetencaoSpecified = false;
                }

                // A code that already has a dot goes straight to RetornaItemLista. Otherwise the
                // first two and last two characters are joined with a dot, so "0107" becomes
                // "01.07" and "1401" becomes "14.01". Input shorter than two characters throws,
                // and codes RetornaItemLista does not list become Item0101.
                if (dadosServicoOrig.ItemListaServico.Contains(".")) dadosServicoDest.ItemListaServico = RetornaItemLista(dadosServicoOrig.ItemListaServico); else dadosServicoDest.ItemListaServico = RetornaItemLista(dadosServicoOrig.ItemListaServico.Substring(0, 2) + "." + dadosServicoOrig.ItemListaServico.Substring(dadosServicoOrig.ItemListaServico.Length - 2, 2));

                // Start from the source CNAE. The parameter override or the padding below may
                // replace it.
                dadosServicoDest.CodigoCnae = dadosServicoOrig.CodigoCnae;

                //se informaCNAE estiver preenchido, usa o valor informado no parâmetro
                //caso contrário, usa o código que já chegou no XML
                if (!string.IsNullOrEmpty(enviaCNAE))
                {
                    int cnae;
                    bool parseCNAE = int.TryParse(enviaCNAE, out cnae);
                    // A numeric informaCNAE replaces the CNAE of every RPS in the lot. Non-numeric
                    // text keeps the source code and also skips completaCNAE, because the else
                    // branch is never reached.
                    dadosServicoDest.CodigoCnae = parseCNAE ? cnae : dadosServicoDest.CodigoCnae;
                }
                else
                {
                    //caso completaCNAE seja sim faz validação e completa os campos para seguir sempre com 9 digitos
                    if (completaCnae)
                    {
                        if (dadosServicoOrig.CodigoCnae == 7490104) {
                            // This one seven-digit code gets a fixed nine-digit replacement
                            // instead of the generic two-zero padding.
                            dadosServicoDest.CodigoCnae = 749010402;
                        }
                        else {
                            if (dadosServicoOrig.CodigoCnae.ToString().Length == 7) {
                                // Other seven-digit codes are padded with "00": 6201501 becomes
                                // 620150100. Codes of any other length, such as an already
                                // nine-digit one, are left unchanged.
                                dadosServicoDest.CodigoCnae = int.Parse(dadosServicoOrig.CodigoCnae + "00");
                            }
                        }
                    }
                }

                // Logs the CNAE that will be placed in the request, after any override or padding,
                // so the final value can be checked in the log.
                Log.WriteLine("CodigoCNAE: " + dadosServicoDest.CodigoCnae);

                // The Specified flag comes from the source, so an overridden or padded CNAE is
                // serialized only if the source marked CNAE as present.
                dadosServicoDest.CodigoCnaeSpecified = dadosServicoOrig.CodigoCnaeSpecified;

                dadosServicoDest.CodigoTributacaoMunicipio = dadosServicoOrig.CodigoTributacaoMunicipio;
                dadosServicoDest.Discriminacao = dadosServicoOrig.Discriminacao;
                //definição do município de prestação do serviço

                dadosServicoDest.CodigoMunicipio = dadosServicoOrig.CodigoMunicipio;
                dadosServicoDest.CodigoPais = dadosServicoOrig.CodigoPais;
                dadosServicoDest.ExigibilidadeISS = dadosServicoOrig.ExigibilidadeISS;
                // MunicipioIncidencia is omitted by default and filled only for the three
                // exigibility values tested next, using the service municipality.
                dadosServicoDest.MunicipioIncidenciaSpecified = false;

                // For ExigibilidadeISS 1, 6 or 7, the service municipality code is copied into
                // MunicipioIncidencia and the element is emitted.
                if (dadosServicoOrig.ExigibilidadeISS == 1 || dadosServicoOrig.ExigibilidadeISS == 6 || dadosServicoOrig.ExigibilidadeISS == 7)
                {
                    dadosServicoDest.MunicipioIncidenciaSpecified = true;
                    dadosServicoDest.MunicipioIncidencia = dadosServicoOrig.CodigoMunicipio;
                }

                // NumeroProcesso is copied unchanged.
                dadosServicoDest.NumeroProcesso = dadosServicoOrig.NumeroProcesso;

                //Prestador
                declaracaoDest.Prestador = new nfse_dsf_v203.tcIdentificacaoPrestador();
                // The provider block is rebuilt for each RPS instead of being copied from the
                // RPS's own provider.
                declaracaoDest.Prestador.CpfCnpj = new nfse_dsf_v203.tcCpfCnpj();
                declaracaoDest.Prestador.CpfCnpj.ItemElementName = (declaracaoOrig.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf) ? nfse_dsf_v203.ItemChoiceType.Cpf : nfse_dsf_v203.ItemChoiceType.Cnpj;
                // The document number and municipal registration come from the lot header. Only
                // the CPF/CNPJ element kind is read from the RPS's own provider, so an RPS whose
                // provider differs from the lot is still sent under the lot's provider.
                declaracaoDest.Prestador.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
                declaracaoDest.Prestador.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;

                //Tomador
                declaracaoDest.Tomador = new nfse_dsf_v203.tcDadosTomador();
                nfse_dsf_v203.tcDadosTomador tomadorDest = declaracaoDest.Tomador;
                nfsetipos.tcDadosTomador tomadorOrig = declaracaoOrig.Tomador;
                
                //verifica se é tomador exterior para acrescentar customizações corretas
                bool isTomadorExterior = tomadorOrig.Endereco != null && tomadorOrig.Endereco.Uf == "EX";

                // A taker counts as foreign only when an address exists and its Uf is exactly
                // "EX", case-sensitive. Without IdentificacaoTomador, neither a NIF nor an
                // identification block is produced.
                if (tomadorOrig.IdentificacaoTomador != null)
                {
                    //trata tomador exterior
                    if (isTomadorExterior)
                    {
                        if (tomadorOrig.IdentificacaoTomador.CpfCnpj != null)
                        {
                            // For a foreign taker, the CPF/CNPJ value goes into NifTomador and no
                            // IdentificacaoTomador is built, so the source municipal registration
                            // is not sent.
                            tomadorDest.NifTomador = tomadorOrig.IdentificacaoTomador.CpfCnpj.Item;
                        }
                    }
                    else
                    {
                        // For a domestic taker the identification block is always created, even
                        // when the source has no CPF/CNPJ, and the municipal registration is
                        // copied in either case.
                        tomadorDest.IdentificacaoTomador = new nfse_dsf_v203.tcIdentificacaoTomador();
			
                        if (tomadorOrig.IdentificacaoTomador.CpfCnpj != null)
                        {
                            tomadorDest.IdentificacaoTomador.CpfCnpj = new nfse_dsf_v203.tcCpfCnpj();
                            tomadorDest.IdentificacaoTomador.CpfCnpj.ItemElementName = tomadorOrig.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf ? nfse_dsf_v203.ItemChoiceType.Cpf : nfse_dsf_v203.ItemChoiceType.Cnpj;
                            tomadorDest.IdentificacaoTomador.CpfCnpj.Item = tomadorOrig.IdentificacaoTomador.CpfCnpj.Item;
                        }
                        tomadorDest.IdentificacaoTomador.InscricaoMunicipal = tomadorOrig.IdentificacaoTomador.InscricaoMunicipal;
                    }
                }
                // RazaoSocial is copied whether or not the taker has an identification.
                tomadorDest.RazaoSocial = tomadorOrig.RazaoSocial;

                //Trata tomador exterior
                if (dadosServicoOrig.ExigibilidadeISS == 4)
                {
                    // For exigibility 4, the country is replaced by the CodigoPais from the
                    // matching ComplementoServicos entry, when that entry has one. That list must
                    // have an entry at every RPS index, or this line throws.
                    if (orig.ComplementoServicos[j].Servico.CodigoPais != null)
                        dadosServicoDest.CodigoPais = orig.ComplementoServicos[j].Servico.CodigoPais;

                }

                //inclui tags endereco e contato quando informadas
                if (tomadorOrig.Endereco != null)
                {
                    // The address is copied only when present. CodigoMunicipio keeps its Specified
                    // flag from the source.
                    tomadorDest.Endereco = new nfse_dsf_v203.tcEndereco();
                    tomadorDest.Endereco.Endereco = tomadorOrig.Endereco.Endereco;
                    tomadorDest.Endereco.Numero = tomadorOrig.Endereco.Numero;
                    tomadorDest.Endereco.Complemento = tomadorOrig.Endereco.Complemento;
                    tomadorDest.Endereco.Bairro = tomadorOrig.Endereco.Bairro;
                    tomadorDest.Endereco.CodigoMunicipioSpecified = tomadorOrig.Endereco.CodigoMunicipioSpecified;
                    tomadorDest.Endereco.CodigoMunicipio = tomadorOrig.Endereco.CodigoMunicipio;
                    // SelecionaUF turns any value it does not list, including "EX" for a foreign
                    // taker, into DF.
                    tomadorDest.Endereco.Uf = SelecionaUF(tomadorOrig.Endereco.Uf);
                    tomadorDest.Endereco.Cep = tomadorOrig.Endereco.Cep;
                }
                if (tomadorOrig.Contato != null)
                {
                    // Contact data is copied only when the source has it, and only telephone and
                    // email are carried over.
                    tomadorDest.Contato = new nfse_dsf_v203.tcContato();
                    tomadorDest.Contato.Telefone = tomadorOrig.Contato.Telefone;
                    tomadorDest.Contato.Email = tomadorOrig.Contato.Email;
                }

                // No intermediary is ever sent, whatever the source contains.
                declaracaoDest.Intermediario = null;
            }
            return dest;
        }

        /// <summary>
        /// Converts the reply's parallel Items and ItemsElementName arrays entry by entry, keeping
        /// positions aligned. An element kind other than the four handled leaves a null at that
        /// index in both output arrays.
        /// </summary>
        private nfsetipos.EnviarLoteRpsResposta ConverteEnviarLoteRpsResposta(nfse_dsf_v203.EnviarLoteRpsResposta orig)
        {
            nfsetipos.EnviarLoteRpsResposta dest = new nfsetipos.EnviarLoteRpsResposta();
            dest.Items = new object[orig.Items.Length];
            dest.ItemsElementName = new nfsetipos.ItemsChoiceType3[orig.Items.Length];
            for (int i = 0; i < orig.Items.Length; i++)
            {
                if (orig.ItemsElementName[i] == nfse_dsf_v203.ItemsChoiceType3.NumeroLote)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.NumeroLote;
                    // NumeroLote and DataRecebimento values are passed through as the same
                    // objects, without conversion.
                    dest.Items[i] = orig.Items[i];
                }
                else if (orig.ItemsElementName[i] == nfse_dsf_v203.ItemsChoiceType3.DataRecebimento)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.DataRecebimento;
                    dest.Items[i] = orig.Items[i];
                }
                else if (orig.ItemsElementName[i] == nfse_dsf_v203.ItemsChoiceType3.Protocolo)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.Protocolo;
                    dest.Items[i] = orig.Items[i];
                    // The protocol is kept in the instance field as well as in the output. The
                    // cast assumes the deserializer produced a string for this element.
                    protocolo = (String)orig.Items[i];
                }
                else if (orig.ItemsElementName[i] == nfse_dsf_v203.ItemsChoiceType3.ListaMensagemRetorno)
                {
                    dest.ItemsElementName[i] = nfsetipos.ItemsChoiceType3.ListaMensagemRetorno;
                    dest.Items[i] = new nfsetipos.ListaMensagemRetorno();
                    // Message lists are copied into a fresh common list, which
                    // ConverteListaMensagemRetorno fills only when the source has messages.
                    ConverteListaMensagemRetorno((nfse_dsf_v203.ListaMensagemRetorno)orig.Items[i], (nfsetipos.ListaMensagemRetorno)dest.Items[i]);
                }
            }
            return dest;
        }

        /// <summary>
        /// The lot query carries only the provider identification and the protocol. The CPF/CNPJ
        /// element kind is mapped one-to-one between the two enum types.
        /// </summary>
        public nfse_dsf_v203.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(BeltaroConsultarLoteRpsEnvio orig)
        {
            nfse_dsf_v203.ConsultarLoteRpsEnvio dest = new nfse_dsf_v203.ConsultarLoteRpsEnvio();
            dest.Prestador = new nfse_dsf_v203.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_dsf_v203.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = (orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf) ? nfse_dsf_v203.ItemChoiceType.Cpf : nfse_dsf_v203.ItemChoiceType.Cnpj;
            dest.Prestador.CpfCnpj.Item = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
            // The protocol is passed through unchanged, with no trimming or formatting.
            dest.Protocolo = orig.ConsultarLoteRpsEnvio.Protocolo;
            return dest;
        }

        /// <summary>
        /// Copies Situacao, then dispatches on the exact runtime type of Item. A null Item throws
        /// NullReferenceException. An unexpected type leaves dest.Item null.
        /// </summary>
        public nfsetipos.ConsultarLoteRpsResposta ConverteConsultarLoteRpsResposta(nfse_dsf_v203.ConsultarLoteRpsResposta orig)
        {
            nfsetipos.ConsultarLoteRpsResposta dest = new nfsetipos.ConsultarLoteRpsResposta();
            dest.Situacao = orig.Situacao;
            if (orig.Item.GetType() == typeof(nfse_dsf_v203.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_dsf_v203.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            // Lot-level messages keep their RPS identification, through
            // ConverteListaMensagemRetornoLote.
            if (orig.Item.GetType() == typeof(nfse_dsf_v203.ListaMensagemRetornoLote))
            {
                dest.Item = new nfsetipos.ListaMensagemRetornoLote();
                ConverteListaMensagemRetornoLote((nfse_dsf_v203.ListaMensagemRetornoLote)orig.Item, (nfsetipos.ListaMensagemRetornoLote)dest.Item);
            }
            else if (orig.Item.GetType() == typeof(nfse_dsf_v203.ConsultarLoteRpsRespostaListaNfse))
            {
                dest.Item = new nfsetipos.ConsultarLoteRpsRespostaListaNfse();
                nfse_dsf_v203.ConsultarLoteRpsRespostaListaNfse aux = (nfse_dsf_v203.ConsultarLoteRpsRespostaListaNfse)orig.Item;
                // Every returned NFS-e is converted through ConverteListaNfse.
                nfsetipos.tcCompNfse[] listaNfse = ConverteListaNfse(aux.CompNfse);
                ((nfsetipos.ConsultarLoteRpsRespostaListaNfse)dest.Item).CompNfse = listaNfse;
            }
            return dest;
        }

        /// <summary>
        /// RPS query request. The RPS number, series and type are copied unchanged.
        /// </summary>
        public nfse_dsf_v203.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(BeltaroConsultarNfseRpsEnvio orig)
        {
            nfse_dsf_v203.ConsultarNfseRpsEnvio dest = new nfse_dsf_v203.ConsultarNfseRpsEnvio();
            dest.Prestador = new nfse_dsf_v203.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_dsf_v203.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = (orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf) ? nfse_dsf_v203.ItemChoiceType.Cpf : nfse_dsf_v203.ItemChoiceType.Cnpj;
            dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal;
            dest.IdentificacaoRps = new nfse_dsf_v203.tcIdentificacaoRps();
            dest.IdentificacaoRps.Numero = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero;
            dest.IdentificacaoRps.Serie = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;
            dest.IdentificacaoRps.Tipo = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo;
            return dest;
        }

        /// <summary>
        /// Range query request. Whether the start and end numbers are shortened is decided per
        /// provider below.
        /// </summary>
        public nfse_dsf_v203.ConsultarNfseFaixaEnvio ConverteConsultarNfseEnvio(BeltaroConsultarNfseEnvio orig)
        {
            nfse_dsf_v203.ConsultarNfseFaixaEnvio dest = new nfse_dsf_v203.ConsultarNfseFaixaEnvio();
            dest.Prestador = new nfse_dsf_v203.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_dsf_v203.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = (orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf) ? nfse_dsf_v203.ItemChoiceType.Cpf : nfse_dsf_v203.ItemChoiceType.Cnpj;
            dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseFaixaEnvio.Prestador.InscricaoMunicipal;
            dest.Faixa = new nfse_dsf_v203.ConsultarNfseFaixaEnvioFaixa();
            // Only the exact value "nao" keeps the numbers as they are. Any other value, including
            // empty or "NAO", passes them through FormataNumero.
            if (FunGenericas.BuscaComplementosConfigurador(dest.Prestador.CpfCnpj.Item, "formataNumero") == "nao")
            {
                dest.Faixa.NumeroNfseInicial = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial;
                dest.Faixa.NumeroNfseFinal = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal;
            }
            else
            {
                dest.Faixa.NumeroNfseInicial = FormataNumero(orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial);
                dest.Faixa.NumeroNfseFinal = FormataNumero(orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal);
            }
            // The page number is copied unchanged.
            dest.Pagina = orig.ConsultarNfseFaixaEnvio.Pagina;
            return dest;
        }

        /// <summary>
        /// Same type dispatch as the lot query, without a lot-message case. A null Item throws.
        /// </summary>
        public nfsetipos.ConsultarNfseFaixaResposta ConverteConsultarNfseResposta(nfse_dsf_v203.ConsultarNfseFaixaResposta orig)
        {
            nfsetipos.ConsultarNfseFaixaResposta dest = new nfsetipos.ConsultarNfseFaixaResposta();
            if (orig.Item.GetType() == typeof(nfse_dsf_v203.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_dsf_v203.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            if (orig.Item.GetType() == typeof(nfse_dsf_v203.ConsultarNfseFaixaRespostaListaNfse))
            {
                dest.Item = new nfsetipos.ConsultarNfseFaixaRespostaListaNfse();
                nfse_dsf_v203.ConsultarNfseFaixaRespostaListaNfse aux = (nfse_dsf_v203.ConsultarNfseFaixaRespostaListaNfse)orig.Item;
                // Every NFS-e in the reply is converted with ConverteListaNfse, which stamps each
                // one with versao 2.03.
                nfsetipos.tcCompNfse[] listaNfse = ConverteListaNfse(aux.CompNfse);
                ((nfsetipos.ConsultarNfseFaixaRespostaListaNfse)dest.Item).CompNfse = listaNfse;
            }
            return dest;
        }

        /// <summary>
        /// Builds the cancellation request. CodigoCancelamentoSpecified is forced to true, so the
        /// code is always serialized, even when it is zero.
        /// </summary>
        public nfse_dsf_v203.CancelarNfseEnvio ConverteCancelarNfseEnvio(BeltaroCancelarNfseEnvio orig)
        {
            nfse_dsf_v203.CancelarNfseEnvio dest = new nfse_dsf_v203.CancelarNfseEnvio();
            dest.Pedido = new nfse_dsf_v203.tcPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento = new nfse_dsf_v203.tcInfPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento.Id = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_dsf_v203.tcIdentificacaoNfse();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfse_dsf_v203.tcCpfCnpj();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = (orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf) ? nfse_dsf_v203.ItemChoiceType.Cpf : nfse_dsf_v203.ItemChoiceType.Cnpj;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            // The same exact "nao" rule as the range query decides whether the NFS-e number is
            // shortened by FormataNumero.
            if (FunGenericas.BuscaComplementosConfigurador(dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, "formataNumero") == "nao")
                dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
            else
                dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = FormataNumero(orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento;
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
            return dest;
        }

        /// <summary>
        /// Converts a deserialized cancellation reply. The request block is rebuilt only when the
        /// confirmation carries both Pedido and InfPedidoCancelamento. DataHora is copied in every
        /// case.
        /// </summary>
        public nfsetipos.CancelarNfseResposta ConverteCancelarNfseResposta(nfse_dsf_v203.CancelarNfseResposta orig)
        {
            nfsetipos.CancelarNfseResposta dest = new nfsetipos.CancelarNfseResposta();
            if (orig.Item.GetType() == typeof(nfse_dsf_v203.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_dsf_v203.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            if (orig.Item.GetType() == typeof(nfse_dsf_v203.tcRetCancelamento))
            {
                nfse_dsf_v203.tcRetCancelamento aux = (nfse_dsf_v203.tcRetCancelamento)orig.Item;
                if (String.IsNullOrEmpty(aux.NfseCancelamento.ToString()))
                    return dest;

                nfsetipos.RetCancelamento ret = new nfsetipos.RetCancelamento();
                ret.NfseCancelamento = new nfsetipos.tcCancelamentoNfse[1];
                ret.NfseCancelamento[0] = new nfsetipos.tcCancelamentoNfse();
                // The converted cancellation is always labelled version 2.03, whatever the reply
                // declared.
                ret.NfseCancelamento[0].versao = "2.03";
                nfsetipos.tcConfirmacaoCancelamento confirmacao = new nfsetipos.tcConfirmacaoCancelamento();
                nfse_dsf_v203.tcCancelamentoNfse nfseCanceladaOrig = aux.NfseCancelamento;
                nfse_dsf_v203.tcConfirmacaoCancelamento confirmacaoOrig = nfseCanceladaOrig.Confirmacao;
                if (confirmacaoOrig.Pedido != null && confirmacaoOrig.Pedido.InfPedidoCancelamento != null)
                {
                    confirmacao.Pedido = new nfsetipos.tcPedidoCancelamento();
                    confirmacao.Pedido.InfPedidoCancelamento = new nfsetipos.tcInfPedidoCancelamento();
                    nfsetipos.tcInfPedidoCancelamento destPedido = confirmacao.Pedido.InfPedidoCancelamento;
                    nfse_dsf_v203.tcInfPedidoCancelamento origPedido = confirmacaoOrig.Pedido.InfPedidoCancelamento;
                    destPedido.Id = origPedido.Id;
                    destPedido.CodigoCancelamento = origPedido.CodigoCancelamento;
                    destPedido.CodigoCancelamentoSpecified = true;
                    if (origPedido.IdentificacaoNfse != null)
                    {
                        destPedido.IdentificacaoNfse = new nfsetipos.tcIdentificacaoNfse();
                        if (origPedido.IdentificacaoNfse.CpfCnpj != null)
                        {
                            destPedido.IdentificacaoNfse.CpfCnpj = new nfsetipos.tcCpfCnpj();
                            // The CPF/CNPJ is always labelled Cnpj here, whatever element kind the
                            // reply used.
                            destPedido.IdentificacaoNfse.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                            destPedido.IdentificacaoNfse.CpfCnpj.Item = origPedido.IdentificacaoNfse.CpfCnpj.Item;
                        }
                        destPedido.IdentificacaoNfse.InscricaoMunicipal = origPedido.IdentificacaoNfse.InscricaoMunicipal;
                        destPedido.IdentificacaoNfse.CodigoMunicipio = origPedido.IdentificacaoNfse.CodigoMunicipio;
                        destPedido.IdentificacaoNfse.Numero = origPedido.IdentificacaoNfse.Numero;
                    }
                }
                confirmacao.DataHora = confirmacaoOrig.DataHora;
                ret.NfseCancelamento[0].Confirmacao = confirmacao;
                dest.Item = ret;
            }
            return dest;
        }

        /// <summary>
        /// A null or empty source list leaves dest.MensagemRetorno null rather than an empty array.
        /// </summary>
        private void ConverteListaMensagemRetorno(nfse_dsf_v203.ListaMensagemRetorno orig, nfsetipos.ListaMensagemRetorno dest)
        {
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0) return;
            dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[orig.MensagemRetorno.Length];
            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
            }
        }

        /// <summary>
        /// Like the plain list conversion, but each entry must carry IdentificacaoRps, or the copy
        /// throws NullReferenceException.
        /// </summary>
        private void ConverteListaMensagemRetornoLote(nfse_dsf_v203.ListaMensagemRetornoLote orig, nfsetipos.ListaMensagemRetornoLote dest)
        {
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0) return;
            dest.MensagemRetorno = new nfsetipos.tcMensagemRetornoLote[orig.MensagemRetorno.Length];
            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetornoLote();
                dest.MensagemRetorno[i].IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                dest.MensagemRetorno[i].IdentificacaoRps.Numero = orig.MensagemRetorno[i].IdentificacaoRps.Numero;
                dest.MensagemRetorno[i].IdentificacaoRps.Serie = orig.MensagemRetorno[i].IdentificacaoRps.Serie;
                dest.MensagemRetorno[i].IdentificacaoRps.Tipo = orig.MensagemRetorno[i].IdentificacaoRps.Tipo;
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
            }
        }

        //converte todas as NFS-e da lista devolvida pela prefeitura
        private nfsetipos.tcCompNfse[] ConverteListaNfse(nfse_dsf_v203.tcCompNfse[] orig)
        {
            // The output array has the same length as the source. A null source array throws.
            nfsetipos.tcCompNfse[] listaNfse = new nfsetipos.tcCompNfse[orig.Length];
            for (int i = 0; i < orig.Length; i++)
            {
                listaNfse[i] = new nfsetipos.tcCompNfse();
                listaNfse[i].Nfse = new nfsetipos.tcNfse();
                // Every returned NFS-e is labelled version 2.03, whatever the reply declared.
                listaNfse[i].Nfse.versao = "2.03";
                listaNfse[i].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                ConverteNfse(orig[i].Nfse.InfNfse, listaNfse[i].Nfse.InfNfse);
            }
            return listaNfse;
        }

        /// <summary>
        /// Copies a returned NFS-e into the common model. PrestadorServico must be present.
        /// Declaration, service, provider and taker blocks are converted only when they exist.
        /// </summary>
        private void ConverteNfse(nfse_dsf_v203.tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest)
        {
            nfseDest.Id = nfseOrig.Id;
            nfseDest.Numero = nfseOrig.Numero;
            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;
                   
            // NfseSubstituida and OutrasInformacoes are always cleared, so those reply fields are
            // never passed on.
            nfseDest.NfseSubstituida = null;           
            nfseDest.OutrasInformacoes = null;

            if (nfseOrig.ValoresNfse != null)
            {
                nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
                nfseDest.ValoresNfse.BaseCalculo = nfseOrig.ValoresNfse.BaseCalculo;
                nfseDest.ValoresNfse.BaseCalculoSpecified = nfseOrig.ValoresNfse.BaseCalculoSpecified;
                nfseDest.ValoresNfse.Aliquota = nfseOrig.ValoresNfse.Aliquota;
                nfseDest.ValoresNfse.AliquotaSpecified = nfseOrig.ValoresNfse.AliquotaSpecified;
                nfseDest.ValoresNfse.ValorIss = nfseOrig.ValoresNfse.ValorIss;
                nfseDest.ValoresNfse.ValorIssSpecified = nfseOrig.ValoresNfse.ValorIssSpecified;
                nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrig.ValoresNfse.ValorLiquidoNfse;
            }
            nfseDest.ValorCredito = nfseOrig.ValorCredito;
            nfseDest.ValorCreditoSpecified = nfseOrig.ValorCreditoSpecified;

            if (nfseOrig.PrestadorServico.Endereco != null)
            {
                nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
                nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.PrestadorServico.Endereco.Endereco;
                nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
                nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
                nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.PrestadorServico.Endereco.CodigoMunicipioSpecified;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.CodigoMunicipio;
                nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.PrestadorServico.Endereco.Uf.ToString();
                // An empty or null country code becomes 0 with CodigoPaisSpecified false.
                // Non-numeric text throws FormatException out of the conversion.
                nfseDest.EnderecoPrestadorServico.CodigoPais = String.IsNullOrEmpty(nfseOrig.PrestadorServico.Endereco.CodigoPais) ? 0 : int.Parse(nfseOrig.PrestadorServico.Endereco.CodigoPais);
                if (!string.IsNullOrEmpty(nfseOrig.PrestadorServico.Endereco.CodigoPais))
                    nfseDest.EnderecoPrestadorServico.CodigoPaisSpecified = true;
                else
                    nfseDest.EnderecoPrestadorServico.CodigoPaisSpecified = false;
                nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.Cep;
            }

            if (nfseOrig.OrgaoGerador != null)
            {
                nfseDest.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
                nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
                nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf.ToString();
            }

            // Without a declaration the NFS-e keeps only the header, values, address and issuing
            // body copied above.
            if (nfseOrig.DeclaracaoPrestacaoServico == null) return;
            nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();
            nfsetipos.tcInfDeclaracaoPrestacaoServico declaracaoDest = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
            nfse_dsf_v203.tcInfDeclaracaoPrestacaoServico declaracaoOrig = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;

            declaracaoDest.Rps = new nfsetipos.tcInfRps();
            declaracaoDest.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
            declaracaoDest.Rps.IdentificacaoRps.Numero = declaracaoOrig.Rps.IdentificacaoRps.Numero;
            declaracaoDest.Rps.IdentificacaoRps.Serie = declaracaoOrig.Rps.IdentificacaoRps.Serie;
            declaracaoDest.Rps.IdentificacaoRps.Tipo = declaracaoOrig.Rps.IdentificacaoRps.Tipo;
            declaracaoDest.Rps.DataEmissao = declaracaoOrig.Rps.DataEmissao;
            // The RPS status is always set to 1, whatever the reply held.
            declaracaoDest.Rps.Status = 1;
            declaracaoDest.Rps.RpsSubstituido = null;

            declaracaoDest.Competencia = declaracaoOrig.Competencia;

            //Servicos
            nfse_dsf_v203.tcDadosServico dadosServicoOrig;
            nfsetipos.tcDadosServico dadosServicoDest;
            nfse_dsf_v203.tcValoresDeclaracaoServico valoresOrig;
            nfsetipos.tcValoresDeclaracaoServico valoresDest;

            if (declaracaoOrig.Servico != null)
            {
                declaracaoDest.Servico = new nfsetipos.tcDadosServico();
                dadosServicoOrig = declaracaoOrig.Servico;
                dadosServicoDest = declaracaoDest.Servico;
                
                if (dadosServicoOrig.Valores != null)
                {
                    declaracaoDest.Servico.Valores = new nfsetipos.tcValoresDeclaracaoServico();
                    valoresOrig = dadosServicoOrig.Valores;
                    valoresDest = dadosServicoDest.Valores;
                    valoresDest.ValorServicos = valoresOrig.ValorServicos;
                    valoresDest.ValorDeducoesSpecified = valoresOrig.ValorDeducoesSpecified;
                    valoresDest.ValorDeducoes = valoresOrig.ValorDeducoes;
                    valoresDest.ValorPisSpecified = valoresOrig.ValorPisSpecified;
                    valoresDest.ValorPis = valoresOrig.ValorPis;
                    valoresDest.ValorCofinsSpecified = valoresOrig.ValorCofinsSpecified;
                    valoresDest.ValorCofins = valoresOrig.ValorCofins;
                    valoresDest.ValorInssSpecified = valoresOrig.ValorInssSpecified;
                    valoresDest.ValorInss = valoresOrig.ValorInss;
                    valoresDest.ValorIrSpecified = valoresOrig.ValorIrSpecified;
                    valoresDest.ValorIr = valoresOrig.ValorIr;
                    valoresDest.ValorCsllSpecified = valoresOrig.ValorCsllSpecified;
                    valoresDest.ValorCsll = valoresOrig.ValorCsll;
                    valoresDest.OutrasRetencoesSpecified = valoresOrig.OutrasRetencoesSpecified;
                    valoresDest.OutrasRetencoes = valoresOrig.OutrasRetencoes;
                    valoresDest.ValorIssSpecified = valoresOrig.ValorIssSpecified;
                    valoresDest.ValorIss = valoresOrig.ValorIss;
                    valoresDest.AliquotaSpecified = valoresOrig.AliquotaSpecified;
                    valoresDest.Aliquota = valoresOrig.Aliquota;
                    valoresDest.DescontoIncondicionadoSpecified = valoresOrig.DescontoIncondicionadoSpecified;
                    valoresDest.DescontoIncondicionado = valoresOrig.DescontoIncondicionado;
                    valoresDest.DescontoCondicionadoSpecified = valoresOrig.DescontoCondicionadoSpecified;
                    valoresDest.DescontoCondicionado = valoresOrig.DescontoCondicionado;
                }
                dadosServicoDest.IssRetido = dadosServicoOrig.IssRetido;
                if (dadosServicoDest.IssRetido == 1)
                {
                    dadosServicoDest.ResponsavelRetencao = TOMADOR;
                    dadosServicoDest.ResponsavelRetencaoSpecified = true;
                }
                else
                {
                    dadosServicoDest.ResponsavelRetencaoSpecified = false;
                }

                // The enum member name is turned back into a dotted code: Item0107 drops its
                // four-letter prefix to give "0107", and the dot inserted at index 2 gives
                // "01.07".
                dadosServicoDest.ItemListaServico = dadosServicoOrig.ItemListaServico.ToString().Substring(4).Insert(2, ".");
                dadosServicoDest.CodigoCnaeSpecified = dadosServicoOrig.CodigoCnaeSpecified;
                dadosServicoDest.CodigoCnae = dadosServicoOrig.CodigoCnae;
                dadosServicoDest.CodigoTributacaoMunicipio = dadosServicoOrig.CodigoTributacaoMunicipio;
                dadosServicoDest.Discriminacao = dadosServicoOrig.Discriminacao;
                dadosServicoDest.CodigoMunicipio = dadosServicoOrig.CodigoMunicipio;
                dadosServicoDest.CodigoPais = dadosServicoOrig.CodigoPais;
                dadosServicoDest.ExigibilidadeISS = dadosServicoOrig.ExigibilidadeISS;
                dadosServicoDest.MunicipioIncidenciaSpecified = dadosServicoOrig.MunicipioIncidenciaSpecified;
                dadosServicoDest.MunicipioIncidencia = dadosServicoOrig.MunicipioIncidencia;
                dadosServicoDest.NumeroProcesso = dadosServicoOrig.NumeroProcesso;
            }

            //Prestador
            if (declaracaoOrig.Prestador != null)
            {
                declaracaoDest.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                declaracaoDest.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                // The provider document is always labelled Cnpj.
                declaracaoDest.Prestador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                declaracaoDest.Prestador.CpfCnpj.Item = declaracaoOrig.Prestador.CpfCnpj.Item;
                declaracaoDest.Prestador.InscricaoMunicipal = declaracaoOrig.Prestador.InscricaoMunicipal;
            }

            //Tomador
            if (declaracaoOrig.Tomador != null)
            {
                declaracaoDest.Tomador = new nfsetipos.tcDadosTomador();
                declaracaoDest.Tomador.IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador();
                declaracaoDest.Tomador.IdentificacaoTomador.CpfCnpj = new nfsetipos.tcCpfCnpj();

                // A foreign taker's NIF is written into CpfCnpj and labelled Cpf, so the common
                // model has no separate field for it.
                if (!String.IsNullOrEmpty(declaracaoOrig.Tomador.NifTomador))
                {
                    //exigibilidade 4
                    declaracaoDest.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cpf;
                    declaracaoDest.Tomador.IdentificacaoTomador.CpfCnpj.Item = declaracaoOrig.Tomador.NifTomador;
                }
                else if (declaracaoOrig.Tomador.IdentificacaoTomador?.CpfCnpj != null)
                {
                    declaracaoDest.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = declaracaoOrig.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfse_dsf_v203.ItemChoiceType.Cpf ? nfsetipos.ItemChoiceType.Cpf : nfsetipos.ItemChoiceType.Cnpj;
                    declaracaoDest.Tomador.IdentificacaoTomador.CpfCnpj.Item = declaracaoOrig.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                }
                // The null-conditional access leaves InscricaoMunicipal null when the reply has no
                // identification block.
                declaracaoDest.Tomador.IdentificacaoTomador.InscricaoMunicipal = declaracaoOrig.Tomador.IdentificacaoTomador?.InscricaoMunicipal;
                declaracaoDest.Tomador.RazaoSocial = declaracaoOrig.Tomador.RazaoSocial;
                if (declaracaoOrig.Tomador.Endereco != null)
                {
                    declaracaoDest.Tomador.Endereco = new nfsetipos.tcEndereco();
                    declaracaoDest.Tomador.Endereco.Endereco = declaracaoOrig.Tomador.Endereco.Endereco;
                    declaracaoDest.Tomador.Endereco.Numero = declaracaoOrig.Tomador.Endereco.Numero;
                    declaracaoDest.Tomador.Endereco.Complemento = declaracaoOrig.Tomador.Endereco.Complemento;
                    declaracaoDest.Tomador.Endereco.Bairro = declaracaoOrig.Tomador.Endereco.Bairro;
                    declaracaoDest.Tomador.Endereco.CodigoMunicipioSpecified = declaracaoOrig.Tomador.Endereco.CodigoMunicipioSpecified;
                    declaracaoDest.Tomador.Endereco.CodigoMunicipio = declaracaoOrig.Tomador.Endereco.CodigoMunicipio;
                    declaracaoDest.Tomador.Endereco.Uf = declaracaoOrig.Tomador.Endereco.Uf.ToString();
                    // The same country code rule as the provider address: empty becomes 0 and
                    // unspecified, and non-numeric text throws.
                    declaracaoDest.Tomador.Endereco.CodigoPais = String.IsNullOrEmpty(declaracaoOrig.Tomador.Endereco.CodigoPais) ? 0 : int.Parse(declaracaoOrig.Tomador.Endereco.CodigoPais);
                    declaracaoDest.Tomador.Endereco.CodigoPaisSpecified = !String.IsNullOrEmpty(declaracaoOrig.Tomador.Endereco.CodigoPais);
                    declaracaoDest.Tomador.Endereco.Cep = declaracaoOrig.Tomador.Endereco.Cep;
                }
                if (declaracaoOrig.Tomador.Contato != null)
                {
                    declaracaoDest.Tomador.Contato = new nfsetipos.tcContato();
                    declaracaoDest.Tomador.Contato.Email = declaracaoOrig.Tomador.Contato.Email;
                    declaracaoDest.Tomador.Contato.Telefone = declaracaoOrig.Tomador.Contato.Telefone;
                }
            }
            declaracaoDest.Intermediario = null;
            // Intermediary and construction data are never passed on.
            declaracaoDest.ConstrucaoCivil = null;
            declaracaoDest.RegimeEspecialTributacaoSpecified = declaracaoOrig.RegimeEspecialTributacaoSpecified;
            declaracaoDest.RegimeEspecialTributacao = declaracaoOrig.RegimeEspecialTributacao;
            declaracaoDest.OptanteSimplesNacional = declaracaoOrig.OptanteSimplesNacional;
            declaracaoDest.IncentivoFiscal = declaracaoOrig.IncentivoFiscal;
        }

        /// <summary>
        /// Builds MensagemRetorno XML text from raw nodes by position: the first child is read as
        /// the code, the second as the message, the third as the correction. Reordered or extra
        /// children change what lands in each field.
        /// </summary>
        private void ConverteListaMensagemRetorno(XmlNodeList listadeerros, out String msgRetorno)
        {
            msgRetorno = "";
            String Codigo = "";
            String Mensagem = "";
            String Correcao = "";
            foreach (XmlNode node in listadeerros)
            {
                // The code text is used as is. Only the message and correction are escaped with
                // SecurityElement.Escape before they are concatenated.
                Codigo = (node.ChildNodes.Item(0) != null) ? node.ChildNodes.Item(0).InnerText : "";
                Mensagem = (node.ChildNodes.Item(1) != null) ? SecurityElement.Escape(node.ChildNodes.Item(1).InnerText) : "";
                Correcao = (node.ChildNodes.Item(2) != null) ? SecurityElement.Escape(node.ChildNodes.Item(2).InnerText) : "";
                // Blank fields get defaults: the code becomes E99, and the message and correction
                // get fixed texts.
                if (Codigo.Trim().Equals(""))
                    Codigo = "E99";
                if (Mensagem.Trim().Equals(""))
                    Mensagem = "Não foi retornada mensagem de retorno!";
                if (Correcao.Trim().Equals(""))
                    Correcao = "Verficar erro encontrado!";
                msgRetorno += "<MensagemRetorno>"
                + "<Codigo>" + Codigo + "</Codigo>"
                + "<Mensagem>" + Mensagem + "</Mensagem>"
                + "<Correcao>" + Correcao + "</Correcao>"
                + "</MensagemRetorno>";
            }
        }

        /// <summary>
        /// Builds a CompNfse as text from a consultation reply. The NFS-e number, RPS
        /// identification, competence, emission date and verification code are read from the first
        /// matching elements. Fixed values fill Status, OptanteSimplesNacional and IncentivoFiscal.
        /// </summary>
        private String MontaCompNfse(String respPrefeitura, String cnpj)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(respPrefeitura);
            String numNota = "";
            // Takes the first Numero in document order, from any namespace.
            XmlNodeList numeroNota = xmlDoc.GetElementsByTagName("Numero", "*");
            if (numeroNota != null && numeroNota.Count > 0)
            {                
                // When CarregaParamNumeroNotaPrefeitura is false, the number is passed through
                // FunGenericas.retornaNumeroNfse; otherwise it is used exactly as the service
                // returned it.
                if (!FunGenericas.CarregaParamNumeroNotaPrefeitura(cnpj))
                {
                    numNota = FunGenericas.retornaNumeroNfse(numeroNota[0].InnerText);
                }
                else
                    numNota = numeroNota[0].InnerText;
            }

            // These two lookups have no namespace wildcard, so they match by qualified name and
            // miss prefixed elements. A missing element makes the index below throw.
            XmlNodeList ListaDadosRps = xmlDoc.GetElementsByTagName("IdentificacaoRps");
            XmlNodeList ListaDadosCompetencia = xmlDoc.GetElementsByTagName("InfDeclaracaoPrestacaoServico");
            String numeroRps = ListaDadosRps[0].ChildNodes[0].InnerText;
            String serieRps = ListaDadosRps[0].ChildNodes[1].InnerText;
            // RPS children are read by position (number, series, type). A type of "0" is reported
            // as "1", and any other type is kept.
            String tipoRps = (ListaDadosRps[0].ChildNodes[2].InnerText.Equals("0", StringComparison.OrdinalIgnoreCase)) ? "1" : ListaDadosRps[0].ChildNodes[2].InnerText;
            // Competence is the declaration's second child. It is reused as both the RPS emission
            // date and Competencia, with "T00:00:00" appended.
            String competencia = ListaDadosCompetencia[0].ChildNodes[1].InnerText;
            XmlNodeList ListaDataEmissao = xmlDoc.GetElementsByTagName("DataEmissao", "*");
            XmlNodeList ListaCodigoVerificacao = xmlDoc.GetElementsByTagName("CodigoVerificacao", "*");

            // The remaining NFS-e content is appended inside InfNfse from
            // FunGenericas.MontaTagNfseXml, after the declaration block.
            return "<CompNfse>"
                + "<Nfse>"
            + "<InfNfse>"
            + "<Numero>" + numNota + "</Numero>"
            + "<CodigoVerificacao>" + ListaCodigoVerificacao[0].InnerText + "</CodigoVerificacao>"
            + "<DataEmissao>" + ListaDataEmissao[0].InnerText + "</DataEmissao>"
            + "<DeclaracaoPrestacaoServico>"
            + "<InfDeclaracaoPrestacaoServico>"
            + "<Rps>"
            + "<IdentificacaoRps>"
            + "<Numero>" + numeroRps + "</Numero>"
            + "<Serie>" + serieRps + "</Serie>"
            + "<Tipo>" + tipoRps + "</Tipo>" 
            + "</IdentificacaoRps>"
            + "<DataEmissao>" + competencia + "T00:00:00</DataEmissao>"
            + " <Status>0</Status>"
            + "</Rps>"
            + "<Competencia>" + competencia + "T00:00:00</Competencia>"
            + "<OptanteSimplesNacional>2</OptanteSimplesNacional>"
            + "<IncentivoFiscal>2</IncentivoFiscal>"
            + "</InfDeclaracaoPrestacaoServico>" 
            + "</DeclaracaoPrestacaoServico>" 
            + FunGenericas.MontaTagNfseXml(respPrefeitura) 
            + "</InfNfse>" 
            + "</Nfse>" 
            + "</CompNfse>" ;
        }

        /// <summary>
        /// Rebuilds a cancellation confirmation as text from the first match of each element in the
        /// reply. The Cnpj comes from the request. Any exception, such as a missing element making
        /// an index return null, is logged and turned into an E99 message response.
        /// </summary>
        private String TrataRespostaCancelarNfse(String resp, String cnpj)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(resp);
                XmlNodeList InscMunicipalPrest = doc.GetElementsByTagName("InscricaoMunicipal", "*");
                XmlNodeList dataHora = doc.GetElementsByTagName("DataHora", "*");
                XmlNodeList numeroNfse = doc.GetElementsByTagName("Numero", "*");
                XmlNodeList codCancelamento = doc.GetElementsByTagName("CodigoCancelamento", "*");
                XmlNodeList codigoMun = doc.GetElementsByTagName("CodigoMunicipio", "*");
                // The rebuilt cancellation is labelled version 2.00, and CpfCnpj is always written
                // as a Cnpj element.
                String resposta = "<?xml version=\"1.0\" ?>"
                    + "<CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
                    + "<RetCancelamento>"
                    + "<NfseCancelamento versao=\"2.00\">"
                    + "<Confirmacao>"
                    + "<Pedido>"
                    + "<InfPedidoCancelamento>"
                    + "<IdentificacaoNfse>"
                    + "<Numero>" + numeroNfse[0].InnerText + "</Numero>"
                    + "<CpfCnpj>"
                    + "<Cnpj>" + cnpj + "</Cnpj>"
                    + "</CpfCnpj>"
                    + "<InscricaoMunicipal>" + InscMunicipalPrest[0].InnerText + "</InscricaoMunicipal>"
                    + "<CodigoMunicipio>" + codigoMun[0].InnerText + "</CodigoMunicipio>"
                    + "</IdentificacaoNfse>"
                    + "<CodigoCancelamento>" + codCancelamento[0].InnerText + "</CodigoCancelamento>"
                    + "</InfPedidoCancelamento>"
                    + "</Pedido>"
                    + "<DataHora>" + dataHora[0].InnerText + "</DataHora>"
                    + "</Confirmacao>"
                    + "</NfseCancelamento>"
                    + "</RetCancelamento>"
                    + "</CancelarNfseResposta>";
                return resposta;
            }
            catch (Exception ex)
            {
                // The exception text becomes the Mensagem of the E99 error response, and the
                // correction points to the integrator log.
                Log.WriteLine("ERRO TrataRespostaCancelarNfse(): " + ex.Message);
                return "<CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
                        + "<ListaMensagemRetorno>"
                        + "<MensagemRetorno>"
                        + "<Codigo>E99</Codigo>"
                        + "<Mensagem>" + ex.Message + "</Mensagem>"
                        + "<Correcao>Verficiar Log do integrador para identificar erro.</Correcao>"
                        + "</MensagemRetorno>"
                        + "</ListaMensagemRetorno>"
                        + "</CancelarNfseResposta>";
            }
        }

        /// <summary>
        /// Builds message XML text for an RPS query that returned no NFS-e. Resultado elements are
        /// preferred, and MensagemRetorno is the fallback.
        /// </summary>
        private String montaMensagemRetorno(String resposta, String cnpj)
        {
            XmlDocument aux = new XmlDocument();
            aux.XmlResolver = null;
            aux.LoadXml(resposta);

            XmlNodeList listadeerros = aux.GetElementsByTagName("Resultado", "*");
            if (listadeerros == null || listadeerros.Count == 0)
                listadeerros = aux.GetElementsByTagName("MensagemRetorno", "*");

            String mensagemRetorno = "";
            String Codigo = "";
            String Mensagem = "";
            String Correcao = "";
            foreach (XmlNode node in listadeerros)
            {
                // Fields are read by child position, as in ConverteListaMensagemRetorno. Here a
                // blank message takes the correction text instead of a fixed default.
                Codigo = (node.ChildNodes.Item(0) != null) ? node.ChildNodes.Item(0).InnerText : "";
                Mensagem = (node.ChildNodes.Item(1) != null) ? SecurityElement.Escape(node.ChildNodes.Item(1).InnerText) : "";
                Correcao = (node.ChildNodes.Item(2) != null) ? SecurityElement.Escape(node.ChildNodes.Item(2).InnerText) : "";

                if (Correcao.Equals(""))
                    Correcao = "Verificar mensagem de erro e realizar a correção";
                if (Mensagem.Equals(""))
                    Mensagem = Correcao;

                // Codes L158 and E179 take their own branch, and each branch appends one
                // MensagemRetorno with the same three fields.
                if (!Codigo.Equals("L158") && !Codigo.Equals("E179"))
                {
                    mensagemRetorno += "<MensagemRetorno>"
                        + "<Codigo>" + Codigo + "</Codigo>"
                        + "<Mensagem>" + Mensagem + "</Mensagem>"
                        + "<Correcao>" + Correcao + "</Correcao>"
                    + "</MensagemRetorno>";
                }
                else
                {
                    mensagemRetorno += "<MensagemRetorno>"
                        + "<Codigo>" + Codigo + "</Codigo>"
                        + "<Mensagem>" + Mensagem + "</Mensagem>"
                        + "<Correcao>" + Correcao + "</Correcao>"
                    + "</MensagemRetorno>";
                }
            }
            // When no element produced a message, a fixed code-99 entry is returned, so the list
            // is never empty.
            if (mensagemRetorno.Equals(""))
            {
                mensagemRetorno = "<MensagemRetorno>"
                + "<Codigo>99</Codigo>"
                + "<Mensagem>nota não encontrado na base de dados da prefeitura</Mensagem>"
                + "<Correcao>Realize nova consulta!</Correcao>"
                + "</MensagemRetorno>";
            }
            return mensagemRetorno;
        }

        /// <summary>
        /// Maps a dotted service code to the enum member. Codes not listed, such as "03.01",
        /// "07.14" or "13.01", fall to Item0101 rather than failing.
        /// </summary>
        public nfse_dsf_v203.tsItemListaServico RetornaItemLista(string itemlista)
        {
            switch (itemlista)
            {
                case "01.01":
                    return nfse_dsf_v203.tsItemListaServico.Item0101;
                case "01.02":
                    return nfse_dsf_v203.tsItemListaServico.Item0102;
                case "01.03":
                    return nfse_dsf_v203.tsItemListaServico.Item0103;
                case "01.04":
                    return nfse_dsf_v203.tsItemListaServico.Item0104;
                case "01.05":
                    return nfse_dsf_v203.tsItemListaServico.Item0105;
                case "01.06":
                    return nfse_dsf_v203.tsItemListaServico.Item0106;
                case "01.07":
                    return nfse_dsf_v203.tsItemListaServico.Item0107;
                case "01.08":
                    return nfse_dsf_v203.tsItemListaServico.Item0108;
                case "02.01":
                    return nfse_dsf_v203.tsItemListaServico.Item0201;
                case "03.02":
                    return nfse_dsf_v203.tsItemListaServico.Item0302;
                case "03.03":
                    return nfse_dsf_v203.tsItemListaServico.Item0303;
                case "03.04":
                    return nfse_dsf_v203.tsItemListaServico.Item0304;
                case "03.05":
                    return nfse_dsf_v203.tsItemListaServico.Item0305;
                case "04.01":
                    return nfse_dsf_v203.tsItemListaServico.Item0401;
                case "04.02":
                    return nfse_dsf_v203.tsItemListaServico.Item0402;
                case "04.03":
                    return nfse_dsf_v203.tsItemListaServico.Item0403;
                case "04.04":
                    return nfse_dsf_v203.tsItemListaServico.Item0404;
                case "04.05":
                    return nfse_dsf_v203.tsItemListaServico.Item0405;
                case "04.06":
                    return nfse_dsf_v203.tsItemListaServico.Item0406;
                case "04.07":
                    return nfse_dsf_v203.tsItemListaServico.Item0407;
                case "04.08":
                    return nfse_dsf_v203.tsItemListaServico.Item0408;
                case "04.09":
                    return nfse_dsf_v203.tsItemListaServico.Item0409;
                case "04.10":
                    return nfse_dsf_v203.tsItemListaServico.Item0410;
                case "04.11":
                    return nfse_dsf_v203.tsItemListaServico.Item0411;
                case "04.12":
                    return nfse_dsf_v203.tsItemListaServico.Item0412;
                case "04.13":
                    return nfse_dsf_v203.tsItemListaServico.Item0413;
                case "04.14":
                    return nfse_dsf_v203.tsItemListaServico.Item0414;
                case "04.15":
                    return nfse_dsf_v203.tsItemListaServico.Item0415;
                case "04.16":
                    return nfse_dsf_v203.tsItemListaServico.Item0416;
                case "04.17":
                    return nfse_dsf_v203.tsItemListaServico.Item0417;
                case "04.18":
                    return nfse_dsf_v203.tsItemListaServico.Item0418;
                case "04.19":
                    return nfse_dsf_v203.tsItemListaServico.Item0419;
                case "04.20":
                    return nfse_dsf_v203.tsItemListaServico.Item0420;
                case "04.21":
                    return nfse_dsf_v203.tsItemListaServico.Item0421;
                case "04.22":
                    return nfse_dsf_v203.tsItemListaServico.Item0422;
                case "04.23":
                    return nfse_dsf_v203.tsItemListaServico.Item0423;
                case "05.01":
                    return nfse_dsf_v203.tsItemListaServico.Item0501;
                case "05.02":
                    return nfse_dsf_v203.tsItemListaServico.Item0502;
                case "05.03":
                    return nfse_dsf_v203.tsItemListaServico.Item0503;
                case "05.04":
                    return nfse_dsf_v203.tsItemListaServico.Item0504;
                case "05.05":
                    return nfse_dsf_v203.tsItemListaServico.Item0505;
                case "05.06":
                    return nfse_dsf_v203.tsItemListaServico.Item0506;
                case "05.07":
                    return nfse_dsf_v203.tsItemListaServico.Item0507;
                case "05.08":
                    return nfse_dsf_v203.tsItemListaServico.Item0508;
                case "05.09":
                    return nfse_dsf_v203.tsItemListaServico.Item0509;
                case "06.01":
                    return nfse_dsf_v203.tsItemListaServico.Item0601;
                case "06.02":
                    return nfse_dsf_v203.tsItemListaServico.Item0602;
                case "06.03":
                    return nfse_dsf_v203.tsItemListaServico.Item0603;
                case "06.04":
                    return nfse_dsf_v203.tsItemListaServico.Item0604;
                case "06.05":
                    return nfse_dsf_v203.tsItemListaServico.Item0605;
                case "07.01":
                    return nfse_dsf_v203.tsItemListaServico.Item0701;
                case "07.02":
                    return nfse_dsf_v203.tsItemListaServico.Item0702;
                case "07.03":
                    return nfse_dsf_v203.tsItemListaServico.Item0703;
                case "07.04":
                    return nfse_dsf_v203.tsItemListaServico.Item0704;
                case "07.05":
                    return nfse_dsf_v203.tsItemListaServico.Item0705;
                case "07.06":
                    return nfse_dsf_v203.tsItemListaServico.Item0706;
                case "07.07":
                    return nfse_dsf_v203.tsItemListaServico.Item0707;
                case "07.08":
                    return nfse_dsf_v203.tsItemListaServico.Item0708;
                case "07.09":
                    return nfse_dsf_v203.tsItemListaServico.Item0709;
                case "07.10":
                    return nfse_dsf_v203.tsItemListaServico.Item0710;
                case "07.11":
                    return nfse_dsf_v203.tsItemListaServico.Item0711;
                case "07.12":
                    return nfse_dsf_v203.tsItemListaServico.Item0712;
                case "07.13":
                    return nfse_dsf_v203.tsItemListaServico.Item0713;
                case "07.16":
                    return nfse_dsf_v203.tsItemListaServico.Item0716;
                case "07.17":
                    return nfse_dsf_v203.tsItemListaServico.Item0717;
                case "07.18":
                    return nfse_dsf_v203.tsItemListaServico.Item0718;
                case "07.19":
                    return nfse_dsf_v203.tsItemListaServico.Item0719;
                case "07.20":
                    return nfse_dsf_v203.tsItemListaServico.Item0720;
                case "07.21":
                    return nfse_dsf_v203.tsItemListaServico.Item0721;
                case "07.22":
                    return nfse_dsf_v203.tsItemListaServico.Item0722;
                case "08.01":
                    return nfse_dsf_v203.tsItemListaServico.Item0801;
                case "08.02":
                    return nfse_dsf_v203.tsItemListaServico.Item0802;
                case "09.01":
                    return nfse_dsf_v203.tsItemListaServico.Item0901;
                case "09.02":
                    return nfse_dsf_v203.tsItemListaServico.Item0902;
                case "09.03":
                    return nfse_dsf_v203.tsItemListaServico.Item0903;
                case "10.01":
                    return nfse_dsf_v203.tsItemListaServico.Item1001;
                case "10.02":
                    return nfse_dsf_v203.tsItemListaServico.Item1002;
                case "10.03":
                    return nfse_dsf_v203.tsItemListaServico.Item1003;
                case "10.04":
                    return nfse_dsf_v203.tsItemListaServico.Item1004;
                case "10.05":
                    return nfse_dsf_v203.tsItemListaServico.Item1005;
                case "10.06":
                    return nfse_dsf_v203.tsItemListaServico.Item1006;
                case "10.07":
                    return nfse_dsf_v203.tsItemListaServico.Item1007;
                case "10.08":
                    return nfse_dsf_v203.tsItemListaServico.Item1008;
                case "10.09":
                    return nfse_dsf_v203.tsItemListaServico.Item1009;
                case "10.10":
                    return nfse_dsf_v203.tsItemListaServico.Item1010;
                case "11.01":
                    return nfse_dsf_v203.tsItemListaServico.Item1101;
                case "11.02":
                    return nfse_dsf_v203.tsItemListaServico.Item1102;
                case "11.03":
                    return nfse_dsf_v203.tsItemListaServico.Item1103;
                case "11.04":
                    return nfse_dsf_v203.tsItemListaServico.Item1104;
                case "12.01":
                    return nfse_dsf_v203.tsItemListaServico.Item1201;
                case "12.02":
                    return nfse_dsf_v203.tsItemListaServico.Item1202;
                case "12.03":
                    return nfse_dsf_v203.tsItemListaServico.Item1203;
                case "12.04":
                    return nfse_dsf_v203.tsItemListaServico.Item1204;
                case "12.05":
                    return nfse_dsf_v203.tsItemListaServico.Item1205;
                case "12.06":
                    return nfse_dsf_v203.tsItemListaServico.Item1206;
                case "12.07":
                    return nfse_dsf_v203.tsItemListaServico.Item1207;
                case "12.08":
                    return nfse_dsf_v203.tsItemListaServico.Item1208;
                case "12.09":
                    return nfse_dsf_v203.tsItemListaServico.Item1209;
                case "12.10":
                    return nfse_dsf_v203.tsItemListaServico.Item1210;
                case "12.11":
                    return nfse_dsf_v203.tsItemListaServico.Item1211;
                case "12.12":
                    return nfse_dsf_v203.tsItemListaServico.Item1212;
                case "12.13":
                    return nfse_dsf_v203.tsItemListaServico.Item1213;
                case "12.14":
                    return nfse_dsf_v203.tsItemListaServico.Item1214;
                case "12.15":
                    return nfse_dsf_v203.tsItemListaServico.Item1215;
                case "12.16":
                    return nfse_dsf_v203.tsItemListaServico.Item1216;
                case "12.17":
                    return nfse_dsf_v203.tsItemListaServico.Item1217;
                case "13.02":
                    return nfse_dsf_v203.tsItemListaServico.Item1302;
                case "13.03":
                    return nfse_dsf_v203.tsItemListaServico.Item1303;
                case "13.04":
                    return nfse_dsf_v203.tsItemListaServico.Item1304;
                case "13.05":
                    return nfse_dsf_v203.tsItemListaServico.Item1305;
                case "14.01":
                    return nfse_dsf_v203.tsItemListaServico.Item1401;
                case "14.02":
                    return nfse_dsf_v203.tsItemListaServico.Item1402;
                case "14.03":
                    return nfse_dsf_v203.tsItemListaServico.Item1403;
                case "14.04":
                    return nfse_dsf_v203.tsItemListaServico.Item1404;
                case "14.05":
                    return nfse_dsf_v203.tsItemListaServico.Item1405;
                case "14.06":
                    return nfse_dsf_v203.tsItemListaServico.Item1406;
                case "14.07":
                    return nfse_dsf_v203.tsItemListaServico.Item1407;
                case "14.08":
                    return nfse_dsf_v203.tsItemListaServico.Item1408;
                case "14.09":
                    return nfse_dsf_v203.tsItemListaServico.Item1409;
                case "14.10":
                    return nfse_dsf_v203.tsItemListaServico.Item1410;
                case "14.11":
                    return nfse_dsf_v203.tsItemListaServico.Item1411;
                case "14.12":
                    return nfse_dsf_v203.tsItemListaServico.Item1412;
                case "14.13":
                    return nfse_dsf_v203.tsItemListaServico.Item1413;
                case "15.01":
                    return nfse_dsf_v203.tsItemListaServico.Item1501;
                case "15.02":
                    return nfse_dsf_v203.tsItemListaServico.Item1502;
                case "15.03":
                    return nfse_dsf_v203.tsItemListaServico.Item1503;
                case "15.04":
                    return nfse_dsf_v203.tsItemListaServico.Item1504;
                case "15.05":
                    return nfse_dsf_v203.tsItemListaServico.Item1505;
                case "15.06":
                    return nfse_dsf_v203.tsItemListaServico.Item1506;
                case "15.07":
                    return nfse_dsf_v203.tsItemListaServico.Item1507;
                case "15.08":
                    return nfse_dsf_v203.tsItemListaServico.Item1508;
                case "15.09":
                    return nfse_dsf_v203.tsItemListaServico.Item1509;
                case "15.10":
                    return nfse_dsf_v203.tsItemListaServico.Item1510;
                case "15.11":
                    return nfse_dsf_v203.tsItemListaServico.Item1511;
                case "15.12":
                    return nfse_dsf_v203.tsItemListaServico.Item1512;
                case "15.13":
                    return nfse_dsf_v203.tsItemListaServico.Item1513;
                case "15.14":
                    return nfse_dsf_v203.tsItemListaServico.Item1514;
                case "15.15":
                    return nfse_dsf_v203.tsItemListaServico.Item1515;
                case "15.16":
                    return nfse_dsf_v203.tsItemListaServico.Item1516;
                case "15.17":
                    return nfse_dsf_v203.tsItemListaServico.Item1517;
                case "15.18":
                    return nfse_dsf_v203.tsItemListaServico.Item1518;
                case "16.01":
                    return nfse_dsf_v203.tsItemListaServico.Item1601;
                case "17.01":
                    return nfse_dsf_v203.tsItemListaServico.Item1701;
                case "17.02":
                    return nfse_dsf_v203.tsItemListaServico.Item1702;
                case "17.03":
                    return nfse_dsf_v203.tsItemListaServico.Item1703;
                case "17.04":
                    return nfse_dsf_v203.tsItemListaServico.Item1704;
                case "17.05":
                    return nfse_dsf_v203.tsItemListaServico.Item1705;
                case "17.06":
                    return nfse_dsf_v203.tsItemListaServico.Item1706;
                case "17.08":
                    return nfse_dsf_v203.tsItemListaServico.Item1708;
                case "17.09":
                    return nfse_dsf_v203.tsItemListaServico.Item1709;
                case "17.10":
                    return nfse_dsf_v203.tsItemListaServico.Item1710;
                case "17.11":
                    return nfse_dsf_v203.tsItemListaServico.Item1711;
                case "17.12":
                    return nfse_dsf_v203.tsItemListaServico.Item1712;
                case "17.13":
                    return nfse_dsf_v203.tsItemListaServico.Item1713;
                case "17.14":
                    return nfse_dsf_v203.tsItemListaServico.Item1714;
                case "17.15":
                    return nfse_dsf_v203.tsItemListaServico.Item1715;
                case "17.16":
                    return nfse_dsf_v203.tsItemListaServico.Item1716;
                case "17.17":
                    return nfse_dsf_v203.tsItemListaServico.Item1717;
                case "17.18":
                    return nfse_dsf_v203.tsItemListaServico.Item1718;
                case "17.19":
                    return nfse_dsf_v203.tsItemListaServico.Item1719;
                case "17.20":
                    return nfse_dsf_v203.tsItemListaServico.Item1720;
                case "17.21":
                    return nfse_dsf_v203.tsItemListaServico.Item1721;
                case "17.22":
                    return nfse_dsf_v203.tsItemListaServico.Item1722;
                case "17.23":
                    return nfse_dsf_v203.tsItemListaServico.Item1723;
                case "17.24":
                    return nfse_dsf_v203.tsItemListaServico.Item1724;
                case "18.01":
                    return nfse_dsf_v203.tsItemListaServico.Item1801;
                case "19.01":
                    return nfse_dsf_v203.tsItemListaServico.Item1901;
                case "20.01":
                    return nfse_dsf_v203.tsItemListaServico.Item2001;
                case "20.02":
                    return nfse_dsf_v203.tsItemListaServico.Item2002;
                case "20.03":
                    return nfse_dsf_v203.tsItemListaServico.Item2003;
                case "21.01":
                    return nfse_dsf_v203.tsItemListaServico.Item2101;
                case "22.01":
                    return nfse_dsf_v203.tsItemListaServico.Item2201;
                case "23.01":
                    return nfse_dsf_v203.tsItemListaServico.Item2301;
                case "24.01":
                    return nfse_dsf_v203.tsItemListaServico.Item2401;
                case "25.01":
                    return nfse_dsf_v203.tsItemListaServico.Item2501;
                case "25.02":
                    return nfse_dsf_v203.tsItemListaServico.Item2502;
                case "25.03":
                    return nfse_dsf_v203.tsItemListaServico.Item2503;
                case "25.04":
                    return nfse_dsf_v203.tsItemListaServico.Item2504;
                case "26.01":
                    return nfse_dsf_v203.tsItemListaServico.Item2601;
                case "27.01":
                    return nfse_dsf_v203.tsItemListaServico.Item2701;
                case "28.01":
                    return nfse_dsf_v203.tsItemListaServico.Item2801;
                case "29.01":
                    return nfse_dsf_v203.tsItemListaServico.Item2901;
                case "30.01":
                    return nfse_dsf_v203.tsItemListaServico.Item3001;
                case "31.01":
                    return nfse_dsf_v203.tsItemListaServico.Item3101;
                case "32.01":
                    return nfse_dsf_v203.tsItemListaServico.Item3201;
                case "33.01":
                    return nfse_dsf_v203.tsItemListaServico.Item3301;
                case "34.01":
                    return nfse_dsf_v203.tsItemListaServico.Item3401;
                case "35.01":
                    return nfse_dsf_v203.tsItemListaServico.Item3501;
                case "36.01":
                    return nfse_dsf_v203.tsItemListaServico.Item3601;
                case "37.01":
                    return nfse_dsf_v203.tsItemListaServico.Item3701;
                case "38.01":
                    return nfse_dsf_v203.tsItemListaServico.Item3801;
                case "39.01":
                    return nfse_dsf_v203.tsItemListaServico.Item3901;
                case "40.01":
                    return nfse_dsf_v203.tsItemListaServico.Item4001;
                default:
                    return nfse_dsf_v203.tsItemListaServico.Item0101;
            }
        }

        /// <summary>
        /// Upper-cases the input, so "sp" maps like "SP". A null input throws. Anything not listed,
        /// including "EX", maps to DF.
        /// </summary>
        public nfse_dsf_v203.tsUf SelecionaUF(string estado)
        {
            if (estado.ToUpper().Equals("AC"))
                return nfse_dsf_v203.tsUf.AC;
            else if (estado.ToUpper().Equals("AL"))
                return nfse_dsf_v203.tsUf.AL;
            else if (estado.ToUpper().Equals("AM"))
                return nfse_dsf_v203.tsUf.AM;
            else if (estado.ToUpper().Equals("AP"))
                return nfse_dsf_v203.tsUf.AP;
            else if (estado.ToUpper().Equals("BA"))
                return nfse_dsf_v203.tsUf.BA;
            else if (estado.ToUpper().Equals("CE"))
                return nfse_dsf_v203.tsUf.CE;
            else if (estado.ToUpper().Equals("DF"))
                return nfse_dsf_v203.tsUf.DF;
            else if (estado.ToUpper().Equals("ES"))
                return nfse_dsf_v203.tsUf.ES;
            else if (estado.ToUpper().Equals("GO"))
                return nfse_dsf_v203.tsUf.GO;
            else if (estado.ToUpper().Equals("MA"))
                return nfse_dsf_v203.tsUf.MA;
            else if (estado.ToUpper().Equals("MG"))
                return nfse_dsf_v203.tsUf.MG;
            else if (estado.ToUpper().Equals("MS"))
                return nfse_dsf_v203.tsUf.MS;
            else if (estado.ToUpper().Equals("MT"))
                return nfse_dsf_v203.tsUf.MT;
            else if (estado.ToUpper().Equals("PA"))
                return nfse_dsf_v203.tsUf.PA;
            else if (estado.ToUpper().Equals("PB"))
                return nfse_dsf_v203.tsUf.PB;
            else if (estado.ToUpper().Equals("PE"))
                return nfse_dsf_v203.tsUf.PE;
            else if (estado.ToUpper().Equals("PI"))
                return nfse_dsf_v203.tsUf.PI;
            else if (estado.ToUpper().Equals("PR"))
                return nfse_dsf_v203.tsUf.PR;
            else if (estado.ToUpper().Equals("RJ"))
                return nfse_dsf_v203.tsUf.RJ;
            else if (estado.ToUpper().Equals("RN"))
                return nfse_dsf_v203.tsUf.RN;
            else if (estado.ToUpper().Equals("RO"))
                return nfse_dsf_v203.tsUf.RO;
            else if (estado.ToUpper().Equals("RR"))
                return nfse_dsf_v203.tsUf.RR;
            else if (estado.ToUpper().Equals("RS"))
                return nfse_dsf_v203.tsUf.RS;
            else if (estado.ToUpper().Equals("SC"))
                return nfse_dsf_v203.tsUf.SC;
            else if (estado.ToUpper().Equals("SE"))
                return nfse_dsf_v203.tsUf.SE;
            else if (estado.ToUpper().Equals("SP"))
                return nfse_dsf_v203.tsUf.SP;
            else if (estado.ToUpper().Equals("TO"))
                return nfse_dsf_v203.tsUf.TO;
            else
                return nfse_dsf_v203.tsUf.DF;
        }

        /// <summary>
        /// Posts the SOAP envelope and returns the raw response body. Both the URL and the full
        /// envelope are logged before sending. TLS setup, certificate attachment and timeout depend
        /// on the URL scheme and on the provider's configuration.
        /// </summary>
        String Transmite(String url, X509Certificate2 certificado, String operacao, String xml, String cnpjPrestador)
        {
            // The operation name becomes an element in the nfse namespace, with the
            // already-wrapped header and data inside it.
            String soapEnv = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
                            "xmlns:nfse=\"http://nfse.abrasf.org.br\"" +
                            " xmlns:xd=\"http://www.w3.org/2000/09/xmldsig#\">" +
                             "<soapenv:Header/>" +
                             "<soapenv:Body>" +
                                "<nfse:" + operacao + ">" +
                                xml +
                                "</nfse:" + operacao + ">" +
                             "</soapenv:Body>" +
                            "</soapenv:Envelope>";
            Log.WriteLine("URL DO SOAP: " + url);
            Log.WriteLine("SOAP Enviado\r\n" + soapEnv);

            if (FunGenericas.BuscaComplementosConfigurador(cnpjPrestador, "usaProtocoloTls").Trim().ToLower().Equals("sim"))
            {
                // ServicePointManager settings are process-wide. Once a provider with
                // usaProtocoloTls set runs, TLS 1.2 and the callback stay in effect for later
                // requests from any provider in the same process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidaCertificado);
            }

            HttpWebRequest requisicao = (HttpWebRequest)HttpWebRequest.Create(url);

            if (url.StartsWith("https"))
            {
                // For any HTTPS URL the callback is set again and the client certificate is
                // attached, whatever usaProtocoloTls says.
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidaCertificado);
                requisicao.ClientCertificates.Add(certificado);
            }

            // The default HttpWebRequest timeout applies unless the provider configures Timeout in
            // seconds.
            requisicao.Timeout = BuscaComplementoTimeout(cnpjPrestador, requisicao.Timeout);
            requisicao.Method = "POST";
            requisicao.ContentType = "text/xml;charset=UTF-8";

            UTF8Encoding encoding = new UTF8Encoding();
            Byte[] bytes = encoding.GetBytes(soapEnv);

            // The body is encoded as UTF-8 and fully written and closed before GetResponse is
            // called, and ContentLength must equal the encoded byte count.
            requisicao.ContentLength = bytes.Length;
            System.IO.Stream os = requisicao.GetRequestStream();
            os.Write(bytes, 0, bytes.Length);
            os.Close();

            String resp = "";

            try
            {
                // An HTTP error status surfaces as a WebException, and the catch below handles it
                // the same way as a connection failure.
                WebResponse webResponse = requisicao.GetResponse();
                System.IO.StreamReader sr = new System.IO.StreamReader(webResponse.GetResponseStream());
                resp = sr.ReadToEnd();
                sr.Close();
            }
            catch (WebException webExcp)
            {
                Log.WriteLine("WebException: " + webExcp.Message);
                // The error response, when there is one, is closed before rethrowing, so its
                // connection is released. The exception then propagates through TransmiteMensagem
                // to the public operation.
                webExcp.Response?.Close();
                throw;
            }
            return resp;
        }

        //envia a mensagem com o cabecalho e devolve o outputXML da resposta
        private String TransmiteMensagem(String url, X509Certificate2 certificado, String operacao, String mensagem, String cnpj)
        {
            // Sends a service message wrapped as the service's SOAP payload and returns the
            // service's reply. The fixed header and the message are each wrapped in CDATA, so the
            // serialized XML travels as text inside nfseCabecMsg and nfseDadosMsg.
            String xml = "<nfseCabecMsg><![CDATA[" + CABECALHO + "]]></nfseCabecMsg>"
                + "<nfseDadosMsg><![CDATA[" + mensagem + "]]></nfseDadosMsg>";
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(Transmite(url, certificado, operacao, xml, cnpj));
            // The reply XML arrives as the text of the first outputXML element, in any namespace.
            // If there is no such element, the indexer returns null and this line throws
            // NullReferenceException.
            String resposta = doc.GetElementsByTagName("outputXML", "*")[0].InnerText;
            Log.WriteLine("Resposta recebida\r\n" + resposta);
            return resposta;
        }

        private int BuscaComplementoTimeout(string cnpj, int timeOutProxy)
        {
            // Reads Timeout in seconds. A value of 30 becomes 30000 ms. Zero, negative or
            // non-numeric values keep the request's existing timeout.
            int timeout = 0;
            int.TryParse(FunGenericas.BuscaComplementosConfigurador(cnpj, "Timeout").Trim().ToLower(), out timeout);
            
            if (timeout > 0)
            {
                timeout = (timeout * 1000);
                Log.WriteLine("Timeout alterado de " + timeOutProxy + " para: " + timeout);
                return timeout;
            }
            return timeOutProxy;
        }

        private string FormataNumero(string psnumero)
        {
            // Numbers longer than nine characters lose their first four: "1234567890" becomes
            // "567890". Shorter ones are returned as is, and a null input throws.
            if (psnumero.Length > 9)
            {
                return psnumero.Substring(4);
            }
            else
            {
                return psnumero;
            }
        }

        private String removerTagTomador(string xmlEnvio)
        {
            try
            {
                XmlDocument xmlDocRemTomador = new XmlDocument();
                xmlDocRemTomador.XmlResolver = null;
                xmlDocRemTomador.LoadXml(xmlEnvio);

                // XPath without a namespace manager only matches unqualified names, which is why
                // this runs on the namespace-stripped XML. Only the first Tomador in the document
                // is examined.
                XmlNode noTomador = xmlDocRemTomador.SelectSingleNode("//Tomador");
                XmlNode noRazaoSocial     = xmlDocRemTomador.SelectSingleNode("//Tomador/RazaoSocial");
                XmlNode noCpfCnpj         = xmlDocRemTomador.SelectSingleNode("//Tomador/IdentificacaoTomador/CpfCnpj");

                // The taker is removed when its CpfCnpj text equals the eleven-zero string or its
                // RazaoSocial is "CONSUMIDOR" in any case. If either test passes while no Tomador
                // exists, the resulting exception returns the input unchanged.
                if(noCpfCnpj?.InnerText == "00000000000" || String.Equals(noRazaoSocial?.InnerText, "CONSUMIDOR", StringComparison.OrdinalIgnoreCase))
                {
                    XmlNode noPai = noTomador.ParentNode;
                    noPai.RemoveChild(noTomador);
                    Log.WriteLine("Tomador removido");
                    return xmlDocRemTomador.OuterXml;
                }
                Log.WriteLine("Tomador não removido");
                return xmlDocRemTomador.OuterXml;
            }
            catch(Exception ex)
            {
                Log.WriteLine("ERRO removerTagTomador(): " + ex.Message);
                // On any failure the original string is returned, so the request is still sent,
                // with the taker kept.
                return xmlEnvio;
            }           
        }

        private String removerTagsDesconto(string xmlEnvio, string tag)
        {
            try
            {
                XmlDocument xmlDocRemDesconto = new XmlDocument();
                xmlDocRemDesconto.XmlResolver = null;
                xmlDocRemDesconto.LoadXml(xmlEnvio);

                // Only the first element with this name under any Valores is checked, so with
                // several RPS in a lot the later ones keep their zero discounts.
                XmlNode noDesconto = xmlDocRemDesconto.SelectSingleNode("//Valores/" + tag);

                // The match must be exactly "0.00". A value serialized as "0" is not removed.
                if ((noDesconto != null) && (noDesconto.InnerText.Equals("0.00")))
                {
                    XmlNode noPai = noDesconto.ParentNode;
                    noPai.RemoveChild(noDesconto);
                    Log.WriteLine(tag + " removido");
                    return xmlDocRemDesconto.OuterXml;
                }
                Log.WriteLine(tag + " não removido ou não contêm na nota para remover");
                return xmlDocRemDesconto.OuterXml;
            }
            catch (Exception ex)
            {
                Log.WriteLine("ERRO removerTagsDesconto(): " + ex.Message);
                // As with the taker removal, a failure sends the XML unchanged.
                return xmlEnvio;
            }
        }

        private decimal DivideAliquotaPor100(decimal valor)
        {
            // Scales a percentage to a fraction: 2.5 becomes 0.025.
            return valor / 100;
        }

        private static bool DeveReterPisCofins(nfsetipos.tcInfDeclaracaoPrestacaoServico declaracaoOrig)
        {
            bool retem = false;

            // "0" and "2" mean no retention. "1" and "3" are logged and mean retention. Any other
            // value also returns false. A null tpRetPisCofins would throw, which
            // ValidaCampotpRetPisCofins rules out before conversion.
            if (declaracaoOrig.Servico.tpRetPisCofins.Equals("2")||declaracaoOrig.Servico.tpRetPisCofins.Equals("0"))
            {
                return false;
            }

            if (declaracaoOrig.Servico.tpRetPisCofins.Equals("1")||declaracaoOrig.Servico.tpRetPisCofins.Equals("3"))
            {
                Log.WriteLine("tpRetPisCofins: " + declaracaoOrig.Servico.tpRetPisCofins);
                retem = true;
            }

            return retem;
        }

        /// <summary>
        /// Verifica se a tag tpRetPisCofins foi informada no envio
        /// </summary>
        /// <param name="envio"></param>
        /// <returns></returns>
        public static bool ValidaCampotpRetPisCofins(BeltaroEnviarLoteRpsEnvio envio, ref string resposta)
        {
            var data = envio.EnviarLoteRpsEnvio;
            
            // One RPS with a null or empty tpRetPisCofins rejects the whole lot. The Servico of
            // every RPS must be non-null, or this check throws.
            if(data.LoteRps.ListaRps.Any(rps => string.IsNullOrEmpty(rps.InfDeclaracaoPrestacaoServico.Servico.tpRetPisCofins)))
            {
                resposta = RetornoErrotpRetPisCofins();
                return false;
            }
            return true;
        }

        public static string RetornoErrotpRetPisCofins()
        {
            // A fixed E99 response in the common EnviarLoteRpsResposta shape, so the host reads it
            // like a service rejection.
            var respostaxml = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">\n" +
                                    "<ListaMensagemRetorno>\n" +
                                        "<MensagemRetorno>\n" +
                                            "<Codigo>E99</Codigo>\n"+
                                            "<Mensagem>O campo obrigatório [ tpRetPisCofins ] não foi informado no XML enviado pelo BeltaroDMS ou está vazio!</Mensagem>\n" +
                                            "<Correcao>Verifique os dados de envio, realize acerto ou atualização no BeltaroDMS para que seja enviado o campo obrigatório [ tpRetPisCofins ]</Correcao>\n" +
                                        "</MensagemRetorno>\n" +
                                    "</ListaMensagemRetorno>\n" +
                                "</EnviarLoteRpsResposta>";
            return respostaxml;
        }

        /// <summary>
        /// Remove todos os prefixos de namespaces do XML deixando
        /// apenas os nomes das tags
        /// </summary>
        /// <param name="xmlString"></param>
        /// <returns></returns>
        public string RemoverTodosNamespaces(string xmlString)
        {
            // Renames every element to its local name and drops namespace declarations, so
            // prefixed and default-namespace input both end up unqualified.
            Log.WriteLine("[RemoverTodosNamespaces]\n");
            //Carregando o XML na forma de XElement
            XElement xmlAux = XElement.Parse(xmlString);

            //Lendo todas as tags do XML e removendo seus namespaces
            foreach (XElement elem in xmlAux.DescendantsAndSelf())
            {
                // Renaming the element itself is what removes the namespace; removing the xmlns
                // attributes alone would leave the element qualified.
                elem.Name = elem.Name.LocalName;
                elem.Attributes().Where(a => a.IsNamespaceDeclaration).ToList().ForEach(a => a.Remove());
            }

            //Adicionando no inicio do XML a quebra de linha necessaria para a correta leitura/deserializacao do XML Envio
            string result = Environment.NewLine + xmlAux.ToString(SaveOptions.DisableFormatting);

            // The result starts with a newline and is otherwise unformatted, so text content keeps
            // its exact whitespace.
            return result;
        }

        private String Serializa(object mensagem)
        {
            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            // Maps the empty prefix to NAMESPACE and adds nothing else, so the root carries only
            // xmlns and no xsi or xsd declarations.
            namespaces.Add("", NAMESPACE);
            StringWriter sw = new StringWriter();
            // The XML declaration is omitted, so the string can be embedded in CDATA or
            // concatenated without a stray declaration or an encoding label from the StringWriter.
            using (XmlWriter writer = XmlWriter.Create(sw, new XmlWriterSettings { OmitXmlDeclaration = true }))
                new XmlSerializer(mensagem.GetType(), NAMESPACE).Serialize(writer, mensagem, namespaces);
            return sw.ToString();
        }

        private T Desserializa<T>(String xml)
        {
            // The serializer is built from the type alone, with no default namespace argument. The
            // root and namespace it accepts therefore come from the type's own XML attributes,
            // which is why requests are stripped of namespaces before they get here.
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
        }
    }
}
