/*
 * Runs the plug-in's operations through its IPluginSolucao interface, sending XML strings exactly
 * as the integrator would, against a local stub of the DSF web service. Each test instance opens
 * the stub on a free port, and because xUnit makes a fresh instance per test, every test starts
 * from an empty stub where the first lot gets protocol 1 and the first NFS-e gets number 1. The
 * helpers chain together: a lot is sent, the protocol is read from the reply, and then the lot, an
 * RPS, a number range or a cancellation is queried. Each helper returns the reply string, which
 * the tests read by element name.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using nfsecomum;
using stubs;
using Xunit;

namespace plugins.testes
{
    // As operações do plug-in como o integrador as chama, contra o substituto do web service da DSF em 127.0.0.1
    public class OperacoesTests : IDisposable
    {
        /// <summary>
        /// Most helpers build their XML with this prestador, whose NFS-e numbers lose their first
        /// four digits when sent.
        /// </summary>
        private const String PRESTADOR = "11111111000111";
        private readonly IPluginSolucao plugin = new plugin_dsf_v203();
        private readonly ServicoDsf servico;
        private readonly String url;

        public OperacoesTests()
        {
            // Binding to port 0 lets the system choose a free port. The listener is stopped at
            // once so the stub can take that port.
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            url = "http://127.0.0.1:" + porta + "/";
            servico = new ServicoDsf(porta, 3509502, "SP");
            servico.Inicia();
        }

        public void Dispose()
        {
            // Stopping the stub ends its port, which is how EnviarLoteRps_DevolveProtocolo
            // simulates an unreachable service.
            servico.Dispose();
        }

        private static String Prestador(String cnpj)
        {
            return "<Prestador><CpfCnpj><Cnpj>" + cnpj + "</Cnpj></CpfCnpj><InscricaoMunicipal>123456</InscricaoMunicipal></Prestador>";
        }

        private static String Valor(String xml, String tag)
        {
            // Matches on the local name only, so namespaced and plain replies are read alike.
            // First throws if the element is missing, which fails the test.
            return XElement.Parse(xml).Descendants().First(e => e.Name.LocalName == tag).Value;
        }

        private String Envia(BeltaroEnviarLoteRpsEnvio lote)
        {
            String retorno = "";
            // The lot is serialized back to the BeltaroDMS XML form, since the plug-in only
            // accepts text.
            plugin.EnviarLoteRps(url, null, Documentos.Xml(lote), ref retorno);
            return retorno;
        }

        private String ConsultaLote(String cnpj, String protocolo)
        {
            String retorno = "";
            plugin.ConsultarLoteRps(url, null, "<BeltaroConsultarLoteRpsEnvio><ConsultarLoteRpsEnvio>" + Prestador(cnpj)
                + "<Protocolo>" + protocolo + "</Protocolo></ConsultarLoteRpsEnvio></BeltaroConsultarLoteRpsEnvio>", ref retorno);
            return retorno;
        }

        // Envia o lote e devolve a NFS-e consultada pelo protocolo
        private String EnviaEConsulta(BeltaroEnviarLoteRpsEnvio lote)
        {
            // The prestador's CNPJ comes from the lot itself, so lots of other prestadores are
            // queried under their own CNPJ.
            return ConsultaLote(lote.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, Valor(Envia(lote), "Protocolo"));
        }

        private String ConsultaRps(String numero, String serie = "A")
        {
            String retorno = "";
            // Numero and Serie are concatenated unescaped, so callers pass text that is already
            // escaped XML.
            plugin.ConsultarNfseRps(url, null, "<BeltaroConsultarNfseRpsEnvio><ConsultarNfseRpsEnvio><IdentificacaoRps><Numero>" + numero
                + "</Numero><Serie>" + serie + "</Serie><Tipo>1</Tipo></IdentificacaoRps>" + Prestador(PRESTADOR) + "</ConsultarNfseRpsEnvio></BeltaroConsultarNfseRpsEnvio>", ref retorno);
            return retorno;
        }

        private String Cancela(String numero)
        {
            String retorno = "";
            // The number is concatenated unescaped, so Cancela("1&amp;2") asks for the number 1&2.
            plugin.CancelarNfse(url, null, "<BeltaroCancelarNfseEnvio><CancelarNfseEnvio><Pedido><InfPedidoCancelamento Id=\"c1\"><IdentificacaoNfse><Numero>" + numero
                + "</Numero><CpfCnpj><Cnpj>" + PRESTADOR + "</Cnpj></CpfCnpj><InscricaoMunicipal>123456</InscricaoMunicipal><CodigoMunicipio>3509502</CodigoMunicipio>"
                + "</IdentificacaoNfse><CodigoCancelamento>1</CodigoCancelamento></InfPedidoCancelamento></Pedido></CancelarNfseEnvio></BeltaroCancelarNfseEnvio>", ref retorno);
            return retorno;
        }

        [Fact]
        public void Versao_E_URLs()
        {
            String versao = "";
            String producao = "";
            String homologacao = "";
            plugin.Versao(ref versao);
            plugin.RetornaURLs(ref producao, ref homologacao);
            Assert.Equal("2", versao);
            Assert.StartsWith("https://notafiscal.", producao);
            Assert.EndsWith("?wsdl", homologacao);
        }

        [Fact]
        public void EnviarLoteRps_DevolveProtocolo()
        {
            String retorno = Envia(Documentos.Lote(PRESTADOR));
            // A fresh stub answers the first lot with protocol 1 and lot number 1.
            Assert.Equal("1", Valor(retorno, "Protocolo"));
            Assert.Equal("1", Valor(retorno, "NumeroLote"));

            //sem o web service, a causa chega ao integrador
            servico.Dispose();
            // The failure is not turned into an error reply; the WebException reaches the caller.
            Assert.Throws<WebException>(() => Envia(Documentos.Lote(PRESTADOR)));
        }

        [Fact]
        public void ConsultarLoteRps_DevolveNfseComValoresCalculados()
        {
            String retorno = EnviaEConsulta(Documentos.Lote(PRESTADOR));
            Assert.Equal("4", Valor(retorno, "Situacao"));
            Assert.Equal("1", Valor(retorno, "Numero"));
            // Values are parsed with the invariant culture because the XML uses a dot as the
            // decimal separator.
            Assert.Equal(900m, decimal.Parse(Valor(retorno, "BaseCalculo"), CultureInfo.InvariantCulture));
            Assert.Equal(963.5m, decimal.Parse(Valor(retorno, "ValorLiquidoNfse"), CultureInfo.InvariantCulture));
            // The enum Item0107 comes back in its dotted form.
            Assert.Equal("01.07", Valor(retorno, "ItemListaServico"));
            // Tomador's text joins all its children, so only the first 14 characters, the CNPJ,
            // are compared.
            Assert.Equal("99888777000166", Valor(retorno, "Tomador").Substring(0, 14));
        }

        [Fact]
        public void ConsultarNfseRps_DevolveCompNfse()
        {
            Envia(Documentos.Lote(PRESTADOR));
            String retorno = ConsultaRps("1");
            // This reply carries the full number, the current year followed by 11 zero-padded
            // digits, unlike the lot reply's plain 1.
            Assert.Equal(DateTime.Now.Year + "00000000001", Valor(retorno, "Numero"));
            Assert.Equal(9, Valor(retorno, "CodigoVerificacao").Length);
            Assert.Contains("<NfseXml>", retorno);

            // The stub has no RPS 2, so it answers with E92.
            Assert.Contains("<Codigo>E92</Codigo>", ConsultaRps("2"));
            //a mensagem do web service segue escapada
            Assert.EndsWith("série A&B", Valor(ConsultaRps("2", "A&amp;B"), "Mensagem"));
        }

        private String ConsultaFaixa()
        {
            String retorno = "";
            // Requests numbers 1 to 9 under the prestador whose numbers lose their first four
            // digits when sent.
            plugin.ConsultarNfse(url, null, "<BeltaroConsultarNfseEnvio><ConsultarNfseFaixaEnvio>" + Prestador(PRESTADOR)
                + "<Faixa><NumeroNfseInicial>202600000000001</NumeroNfseInicial><NumeroNfseFinal>202600000000009</NumeroNfseFinal></Faixa><Pagina>1</Pagina>"
                + "</ConsultarNfseFaixaEnvio></BeltaroConsultarNfseEnvio>", ref retorno);
            return retorno;
        }

        // Os números das NFS-e de uma resposta
        private static String[] Numeros(String xml)
        {
            // Takes the first child of each InfNfse as its number, keeping the reply's order.
            return XElement.Parse(xml).Descendants().Where(e => e.Name.LocalName == "InfNfse").Select(e => e.Elements().First().Value).ToArray();
        }

        [Fact]
        public void ConsultarNfse_DevolveAsNfseDaFaixa()
        {
            Envia(Documentos.Lote(PRESTADOR));
            String retorno = ConsultaFaixa();
            Assert.Equal("1", Valor(retorno, "Numero"));
            // OrgaoGerador's text joins its children. The first seven characters are skipped and
            // the UF follows, which must be the SP given to the stub.
            Assert.Equal("SP", Valor(retorno, "OrgaoGerador").Substring(7));
        }

        [Fact]
        public void LoteDeDoisRps_AsConsultasDevolvemAsDuasNfse()
        {
            BeltaroEnviarLoteRpsEnvio lote = Documentos.LoteDeDoisRps(PRESTADOR);
            //o segundo tomador é um consumidor sem documento, com endereço sem CEP
            nfsetipos.tcDadosTomador tomador = lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Tomador;
            // The second tomador has neither a document nor a CEP, yet it must still be sent and
            // numbered.
            tomador.IdentificacaoTomador = null;
            tomador.Endereco.Cep = null;
            Assert.Equal(new[] { "1", "2" }, Numeros(EnviaEConsulta(lote)));
            Assert.Equal(new[] { "1", "2" }, Numeros(ConsultaFaixa()));
        }

        [Fact]
        public void CancelarNfse_ConfirmaUmaVezSo()
        {
            //a mensagem do web service segue escapada
            Assert.StartsWith("NFS-e 1&2 ", Valor(Cancela("1&amp;2"), "Mensagem"));
            Envia(Documentos.Lote(PRESTADOR));
            String retorno = Cancela("202600000000001");
            // The reply shows the number the stub received, with its first four digits already
            // dropped.
            Assert.Equal("00000000001", Valor(retorno, "Numero"));
            Assert.NotEmpty(Valor(retorno, "DataHora"));

            // A second cancellation of the same NFS-e is refused with E79.
            Assert.Equal("E79", Valor(Cancela("202600000000001"), "Codigo"));
        }

        [Fact]
        public void TpRetPisCofinsVazio_E99SemEnviar()
        {
            BeltaroEnviarLoteRpsEnvio lote = Documentos.Lote(PRESTADOR);
            lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.tpRetPisCofins = "";
            Assert.Equal("E99", Valor(Envia(lote), "Codigo"));
            // E92 for RPS 1 shows that the lot rejected with E99 never reached the stub.
            Assert.Equal("E92", Valor(ConsultaRps("1"), "Codigo"));
        }

        [Fact]
        public void ConsultarLoteRps_ProtocoloDesconhecido()
        {
            String retorno = ConsultaLote(PRESTADOR, "99");
            // An unknown protocol gives situation 1 together with an E92 error.
            Assert.Equal("1", Valor(retorno, "Situacao"));
            Assert.Equal("E92", Valor(retorno, "Codigo"));
        }

        [Fact]
        public void TomadorConsumidor_NaoEhEnviado()
        {
            BeltaroEnviarLoteRpsEnvio lote = Documentos.Lote(PRESTADOR);
            // A tomador named Consumidor is left out of what is sent, so the stored NFS-e has no
            // Tomador element.
            lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador.RazaoSocial = "Consumidor";
            String retorno = EnviaEConsulta(lote);
            Assert.Equal("1", Valor(retorno, "Numero"));
            Assert.DoesNotContain("<Tomador>", retorno);
        }

        [Fact]
        public void TomadorNoExterior_SegueComNif()
        {
            String retorno = EnviaEConsulta(Documentos.LoteExterior(PRESTADOR));
            // The foreign NIF reaches the stub inside the Cpf element, and the country code comes
            // from the complement.
            Assert.Equal("NIF998877", Valor(retorno, "Cpf"));
            Assert.Equal("0249", Valor(retorno, "CodigoPais"));
        }

        [Fact]
        public void NaoEnviarDescontos_DescontoZeroNaoSegue()
        {
            // For the usual prestador the sample lot's unconditional discount is sent.
            Assert.Contains("<DescontoIncondicionado>", EnviaEConsulta(Documentos.Lote(PRESTADOR)));

            // For CNPJ 44444444000144 neither discount element is sent.
            String retorno = EnviaEConsulta(Documentos.Lote("44444444000144"));
            Assert.DoesNotContain("<DescontoIncondicionado>", retorno);
            Assert.DoesNotContain("<DescontoCondicionado>", retorno);
        }
    }
}
