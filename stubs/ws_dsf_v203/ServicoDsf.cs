// SUBSTITUTO do web service ABRASF 2.03 da DSF (o da prefeitura não se tem aqui). Não é o serviço da DSF:
// um servidor HTTP em 127.0.0.1 que guarda em memória o que recebe e faz o trabalho do serviço
// (RecepcionarLoteRps, ConsultarLoteRps, ConsultarNfsePorRps, ConsultarNfsePorFaixa e CancelarNfse).
// Uso: ws_dsf_v203 PORTA CODIGO_MUNICIPIO UF
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using nfse_dsf_v203;

namespace stubs
{
    public class ServicoDsf : IDisposable
    {
        private const String NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";
        private readonly HttpListener listener = new HttpListener();
        private readonly int codigoMunicipio;
        private readonly tsUf uf;
        /// <summary>
        /// Notes live only in this list, so stopping the process loses every protocol and NFS-e,
        /// unlike the prefeitura's service, which keeps the notes it has issued.
        /// </summary>
        private readonly List<NotaEmitida> notas = new List<NotaEmitida>();
        private int ultimoProtocolo;

        private class NotaEmitida
        {
            public String Protocolo;
            public String Cnpj;
            public tcInfNfse InfNfse;
            public bool Cancelada;
        }

        public static void Main(String[] args)
        {
            new ServicoDsf(int.Parse(args[0]), int.Parse(args[1]), args[2]).Inicia();
            Console.WriteLine("Substituto do web service da DSF em http://127.0.0.1:" + args[0] + "/ (Ctrl+C encerra)");
            Thread.Sleep(Timeout.Infinite);
        }

        public ServicoDsf(int porta, int codigoMunicipio, String uf)
        {
            this.codigoMunicipio = codigoMunicipio;
            this.uf = Enum.Parse<tsUf>(uf.ToUpper());
            listener.Prefixes.Add("http://127.0.0.1:" + porta + "/");
        }

        public void Inicia()
        {
            listener.Start();
            new Thread(Atende) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        // Atende uma requisição SOAP por vez: o corpo leva <operacao>Request com nfseDadosMsg,
        // a resposta leva <operacao>Response com outputXML
        private void Atende()
        {
            while (listener.IsListening)
            {
                HttpListenerContext contexto;
                try
                {
                    contexto = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                String saida;
                try
                {
                    XElement requisicao = XElement.Load(contexto.Request.InputStream).Descendants().First(e => e.Name.LocalName == "Body").Elements().First();
                    String operacao = requisicao.Name.LocalName.Replace("Request", "");
                    String mensagem = requisicao.Elements().First(e => e.Name.LocalName == "nfseDadosMsg").Value;
                    XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
                    XNamespace nfse = "http://nfse.abrasf.org.br";
                    saida = new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soap),
                        new XElement(soap + "Body", new XElement(nfse + (operacao + "Response"), new XAttribute("xmlns", nfse),
                            new XElement(nfse + "outputXML", Serializa(Executa(operacao, mensagem)))))).ToString(SaveOptions.DisableFormatting);
                }
                catch (Exception ex)
                {
                    contexto.Response.StatusCode = 500;
                    saida = ex.Message;
                }
                byte[] bytes = Encoding.UTF8.GetBytes(saida);
                contexto.Response.ContentType = "text/xml;charset=UTF-8";
                contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
                contexto.Response.Close();
            }
        }

        private object Executa(String operacao, String mensagem)
        {
            switch (operacao)
            {
                case "RecepcionarLoteRps":
                    return RecepcionarLoteRps(Le<EnviarLoteRpsEnvio>(mensagem));
                case "ConsultarLoteRps":
                    return ConsultarLoteRps(Le<ConsultarLoteRpsEnvio>(mensagem));
                case "ConsultarNfsePorRps":
                    return ConsultarNfsePorRps(Le<ConsultarNfseRpsEnvio>(mensagem));
                case "ConsultarNfsePorFaixa":
                    return ConsultarNfsePorFaixa(Le<ConsultarNfseFaixaEnvio>(mensagem));
                case "CancelarNfse":
                    return CancelarNfse(Le<CancelarNfseEnvio>(mensagem));
                default:
                    throw new InvalidOperationException("Operação desconhecida: " + operacao);
            }
        }

        private EnviarLoteRpsResposta RecepcionarLoteRps(EnviarLoteRpsEnvio envio)
        {
            tcLoteRps lote = envio.LoteRps;
            // This is the only check made on a lote. The stub does not validate the message
            // against the ABRASF schema or check its signatures, while the prefeitura's service
            // rejects lotes that fail them.
            if (lote.ListaRps?.Length != lote.QuantidadeRps)
            {
                return new EnviarLoteRpsResposta
                {
                    Items = new object[] { Mensagem("E69", "QuantidadeRps (" + lote.QuantidadeRps + ") difere da quantidade de RPS do lote", "Informe em QuantidadeRps o número de RPS da ListaRps") },
                    ItemsElementName = new[] { ItemsChoiceType3.ListaMensagemRetorno }
                };
            }
            String protocolo = (++ultimoProtocolo).ToString();
            foreach (tcDeclaracaoPrestacaoServico rps in lote.ListaRps)
                notas.Add(new NotaEmitida { Protocolo = protocolo, Cnpj = lote.CpfCnpj.Item, InfNfse = Emite(rps) });
            return new EnviarLoteRpsResposta
            {
                Items = new object[] { lote.NumeroLote, DateTime.Now, protocolo },
                ItemsElementName = new[] { ItemsChoiceType3.NumeroLote, ItemsChoiceType3.DataRecebimento, ItemsChoiceType3.Protocolo }
            };
        }

        // Emite a próxima NFS-e com os valores calculados sobre os do RPS
        private tcInfNfse Emite(tcDeclaracaoPrestacaoServico rps)
        {
            tcInfDeclaracaoPrestacaoServico declaracao = rps.InfDeclaracaoPrestacaoServico;
            tcValoresDeclaracaoServico valores = declaracao.Servico.Valores;
            decimal baseCalculo = valores.ValorServicos - valores.ValorDeducoes - valores.DescontoIncondicionado;
            decimal aliquota = valores.AliquotaSpecified ? valores.Aliquota : (baseCalculo == 0 ? 0 : Math.Round(100 * valores.ValorIss / baseCalculo, 2));
            decimal valorIss = Math.Round(baseCalculo * aliquota / 100, 2);
            decimal retencoes = valores.ValorPis + valores.ValorCofins + valores.ValorInss + valores.ValorIr + valores.ValorCsll + valores.OutrasRetencoes;
            if (declaracao.Tomador?.Endereco != null && declaracao.Tomador.Endereco.CodigoPais == null)
                declaracao.Tomador.Endereco.CodigoPais = "1058";
            tcIdentificacaoRps identificacao = declaracao.Rps.IdentificacaoRps;
            String numero = (notas.Count + 1).ToString();
            return new tcInfNfse
            {
                Numero = numero,
                CodigoVerificacao = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(declaracao.Prestador.CpfCnpj.Item + identificacao.Numero + identificacao.Serie + identificacao.Tipo))).Substring(0, 9),
                DataEmissao = DateTime.Now,
                ValoresNfse = new tcValoresNfse
                {
                    BaseCalculo = baseCalculo,
                    BaseCalculoSpecified = true,
                    Aliquota = aliquota,
                    AliquotaSpecified = true,
                    ValorIss = valorIss,
                    ValorIssSpecified = true,
                    ValorLiquidoNfse = valores.ValorServicos - retencoes - (declaracao.Servico.IssRetido == 1 ? valorIss : 0) - valores.DescontoIncondicionado - valores.DescontoCondicionado
                },
                PrestadorServico = new tcDadosPrestador(),
                OrgaoGerador = new tcIdentificacaoOrgaoGerador { CodigoMunicipio = codigoMunicipio, Uf = uf },
                DeclaracaoPrestacaoServico = rps
            };
        }

        private ConsultarLoteRpsResposta ConsultarLoteRps(ConsultarLoteRpsEnvio consulta)
        {
            tcCompNfse[] lista = Compoe(DoPrestador(consulta.Prestador.CpfCnpj).Where(n => n.Protocolo == consulta.Protocolo));
            if (lista.Length == 0)
                return new ConsultarLoteRpsResposta { Situacao = 1, Item = Mensagem("E92", "Nenhum lote do prestador com o protocolo " + consulta.Protocolo, "Confira o protocolo") };
            return new ConsultarLoteRpsResposta { Situacao = 4, Item = new ConsultarLoteRpsRespostaListaNfse { CompNfse = lista } };
        }

        private ConsultarNfseRpsResposta ConsultarNfsePorRps(ConsultarNfseRpsEnvio consulta)
        {
            tcIdentificacaoRps rps = consulta.IdentificacaoRps;
            tcCompNfse[] lista = Compoe(DoPrestador(consulta.Prestador.CpfCnpj).Where(n =>
            {
                tcIdentificacaoRps emitido = n.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps;
                return emitido.Numero == rps.Numero && emitido.Serie == rps.Serie && emitido.Tipo == rps.Tipo;
            }));
            if (lista.Length == 0)
                return new ConsultarNfseRpsResposta { Item = Mensagem("E92", "Nenhuma NFS-e do prestador para o RPS " + rps.Numero + " série " + rps.Serie, "Confira a identificação do RPS") };
            return new ConsultarNfseRpsResposta { Item = lista[0] };
        }

        private ConsultarNfseFaixaResposta ConsultarNfsePorFaixa(ConsultarNfseFaixaEnvio consulta)
        {
            long inicial = long.Parse(consulta.Faixa.NumeroNfseInicial);
            long final = long.Parse(consulta.Faixa.NumeroNfseFinal);
            tcCompNfse[] lista = Compoe(DoPrestador(consulta.Prestador.CpfCnpj).Where(n => long.Parse(n.InfNfse.Numero) >= inicial && long.Parse(n.InfNfse.Numero) <= final));
            if (lista.Length == 0)
                return new ConsultarNfseFaixaResposta { Item = Mensagem("E92", "Nenhuma NFS-e do prestador de " + inicial + " a " + final, "Confira a faixa de números") };
            return new ConsultarNfseFaixaResposta { Item = new ConsultarNfseFaixaRespostaListaNfse { CompNfse = lista } };
        }

        private CancelarNfseResposta CancelarNfse(CancelarNfseEnvio envio)
        {
            tcIdentificacaoNfse identificacao = envio.Pedido.InfPedidoCancelamento.IdentificacaoNfse;
            NotaEmitida nota = DoPrestador(identificacao.CpfCnpj).FirstOrDefault(n => long.Parse(n.InfNfse.Numero) == long.Parse(identificacao.Numero));
            if (nota == null)
                return new CancelarNfseResposta { Item = Mensagem("E78", "NFS-e " + identificacao.Numero + " não encontrada para o prestador", "Confira o número da NFS-e") };
            if (nota.Cancelada)
                return new CancelarNfseResposta { Item = Mensagem("E79", "NFS-e " + identificacao.Numero + " já está cancelada", "Nada a fazer") };
            nota.Cancelada = true;
            return new CancelarNfseResposta
            {
                Item = new tcRetCancelamento { NfseCancelamento = new tcCancelamentoNfse { Confirmacao = new tcConfirmacaoCancelamento { Pedido = envio.Pedido, DataHora = DateTime.Now } } }
            };
        }

        private IEnumerable<NotaEmitida> DoPrestador(tcCpfCnpj cpfCnpj)
        {
            return notas.Where(n => n.Cnpj == cpfCnpj.Item);
        }

        private static tcCompNfse[] Compoe(IEnumerable<NotaEmitida> emitidas)
        {
            return emitidas.Select(n => new tcCompNfse { Nfse = new tcNfse { InfNfse = n.InfNfse } }).ToArray();
        }

        private static ListaMensagemRetorno Mensagem(String codigo, String mensagem, String correcao)
        {
            return new ListaMensagemRetorno { MensagemRetorno = new[] { new tcMensagemRetorno { Codigo = codigo, Mensagem = mensagem, Correcao = correcao } } };
        }

        private static T Le<T>(String xml)
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
        }

        private static String Serializa(object mensagem)
        {
            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            namespaces.Add("", NAMESPACE);
            StringWriter sw = new StringWriter();
            using (XmlWriter writer = XmlWriter.Create(sw, new XmlWriterSettings { OmitXmlDeclaration = true }))
                new XmlSerializer(mensagem.GetType()).Serialize(writer, mensagem, namespaces);
            return sw.ToString();
        }
    }

    // Resposta de ConsultarNfsePorRps (o plug-in a lê como texto, por isso não está entre os tipos da DSF)
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public partial class ConsultarNfseRpsResposta
    {
        [XmlElement("CompNfse", typeof(tcCompNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }
}
