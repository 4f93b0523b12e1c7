/*
 * Checks how the plug-in maps BeltaroDMS messages to the DSF message types, and how the result
 * changes with the prestador's CNPJ. Each test loads the sample lot through Documentos with a
 * chosen CNPJ, changes one field, converts it and inspects the converted service or
 * identification. No web service is involved. The Specified flags matter because XmlSerializer
 * writes an optional value only when its Specified flag is true, so a value can be present in the
 * object yet never sent.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using nfsecomum;
using Xunit;
using nfse_dsf_v203;

namespace plugins.testes
{
    // Conversão das mensagens do BeltaroDMS nas da DSF, sob os complementos do prestador
    public class ConversaoTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for every test, so each test gets its own
        /// plug-in.
        /// </summary>
        private readonly plugin_dsf_v203 plugin = new plugin_dsf_v203();

        /// <summary>
        /// Converts the whole lot but returns only the service block of the first RPS, which is
        /// where every assertion below looks.
        /// </summary>
        private tcDadosServico ServicoConvertido(BeltaroEnviarLoteRpsEnvio lote)
        {
            return plugin.ConverteEnviarLoteRpsEnvio(lote).LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico;
        }

        [Fact]
        public void SemComplementos_ValoresSeguemComoVieram()
        {
            // With CNPJ 11111111000111 no prestador complement changes the service, so the rate
            // stays a percentage (5.00) and is marked as not sent, while the ISS value is sent.
            tcDadosServico servico = ServicoConvertido(Documentos.Lote("11111111000111"));
            Assert.Equal(5.00m, servico.Valores.Aliquota);
            Assert.False(servico.Valores.AliquotaSpecified);
            Assert.True(servico.Valores.ValorIssSpecified);
            Assert.Equal(6201501, servico.CodigoCnae);
            Assert.Equal(tsItemListaServico.Item0107, servico.ItemListaServico);
        }

        [Fact]
        public void ComplementosDeAliquotaIssECnae()
        {
            BeltaroEnviarLoteRpsEnvio lote = Documentos.Lote("22222222000122");
            tcDadosServico servico = ServicoConvertido(lote);
            // With CNPJ 22222222000122 the rate is sent as a fraction, 5.00 / 100 = 0.05, and the
            // ISS value is left out instead.
            Assert.Equal(0.05m, servico.Valores.Aliquota);
            Assert.True(servico.Valores.AliquotaSpecified);
            Assert.False(servico.Valores.ValorIssSpecified);
            // The extended code depends on the incoming one: 6201501 becomes 620150100 here, and
            // 7490104 becomes 749010402 below.
            Assert.Equal(620150100, servico.CodigoCnae);

            lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.CodigoCnae = 7490104;
            Assert.Equal(749010402, ServicoConvertido(lote).CodigoCnae);
        }

        [Fact]
        public void InformaCnae_PrevaleceSobreCompletaCnae()
        {
            BeltaroEnviarLoteRpsEnvio lote = Documentos.Lote("33333333000133");
            lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.CodigoCnae = 7490104;
            // With CNPJ 33333333000133 the converted CNAE is 620150100 whatever code the RPS
            // carries, so this prestador's setting wins over the digit-appending rule seen for
            // CNPJ 22222222000122.
            Assert.Equal(620150100, ServicoConvertido(lote).CodigoCnae);
        }

        [Theory]
        [InlineData("1", true)]
        [InlineData("2", false)]
        public void PisCofins_SoSeguemQuandoRetidos(String tpRetPisCofins, bool retidos)
        {
            BeltaroEnviarLoteRpsEnvio lote = Documentos.Lote("11111111000111");
            lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.tpRetPisCofins = tpRetPisCofins;
            tcValoresDeclaracaoServico valores = ServicoConvertido(lote).Valores;
            // Code "1" sends both PIS and COFINS with the sample's PIS value of 6.50. Code "2"
            // leaves both unsent and zeroes the PIS value.
            Assert.Equal(retidos, valores.ValorPisSpecified);
            Assert.Equal(retidos, valores.ValorCofinsSpecified);
            Assert.Equal(retidos ? 6.50m : 0m, valores.ValorPis);
        }

        [Theory]
        [InlineData(1, true)]
        [InlineData(2, false)]
        public void IssRetido_ResponsavelEhOTomador(sbyte issRetido, bool responsavel)
        {
            BeltaroEnviarLoteRpsEnvio lote = Documentos.Lote("11111111000111");
            lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.IssRetido = issRetido;
            tcDadosServico servico = ServicoConvertido(lote);
            // IssRetido 1 sets the party responsible for withholding to 1 and sends it. IssRetido
            // 2 leaves it at 0 and unsent.
            Assert.Equal(responsavel, servico.ResponsavelRetencaoSpecified);
            Assert.Equal(responsavel ? 1 : 0, servico.ResponsavelRetencao);
        }

        [Theory]
        [InlineData("1401")]
        [InlineData("14.01")]
        public void ItemListaServico_ComOuSemPonto(String item)
        {
            BeltaroEnviarLoteRpsEnvio lote = Documentos.Lote("11111111000111");
            lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.ItemListaServico = item;
            // Both the plain "1401" and the dotted "14.01" forms must map to the same enum member.
            Assert.Equal(tsItemListaServico.Item1401, ServicoConvertido(lote).ItemListaServico);
        }

        [Fact]
        public void TomadorNoExterior_SegueComNifEPaisDoComplemento()
        {
            tcInfDeclaracaoPrestacaoServico convertida = plugin.ConverteEnviarLoteRpsEnvio(Documentos.LoteExterior("11111111000111")).LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
            // For a foreign tomador the identification block is dropped. The document number goes
            // into NifTomador, and the country comes from the complement rather than from the RPS.
            Assert.Null(convertida.Tomador.IdentificacaoTomador);
            Assert.Equal("NIF998877", convertida.Tomador.NifTomador);
            Assert.Equal("0249", convertida.Servico.CodigoPais);
        }

        [Fact]
        public void TpRetPisCofinsVazio_RespostaE99()
        {
            BeltaroEnviarLoteRpsEnvio lote = Documentos.Lote("11111111000111");
            lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.tpRetPisCofins = "";
            String resposta = "";
            // The check returns false and writes an E99 error into the response passed by ref,
            // before any conversion.
            Assert.False(plugin_dsf_v203.ValidaCampotpRetPisCofins(lote, ref resposta));
            Assert.Contains("<Codigo>E99</Codigo>", resposta);

            //vale também para um RPS que não o primeiro
            lote = Documentos.LoteDeDoisRps("11111111000111");
            lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Servico.tpRetPisCofins = null;
            // The same response variable is reused here, so only the return value proves that the
            // second RPS was checked.
            Assert.False(plugin_dsf_v203.ValidaCampotpRetPisCofins(lote, ref resposta));
        }

        [Fact]
        public void RespostaSemCodigoPais_EnderecosSemPais()
        {
            String xml = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4</Situacao><ListaNfse><CompNfse><Nfse><InfNfse><Numero>1</Numero>"
                + "<PrestadorServico><Endereco><Uf>SP</Uf><Cep>13010000</Cep></Endereco></PrestadorServico><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico>"
                + "<Rps><IdentificacaoRps><Numero>1</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps></Rps><Tomador><Endereco><Uf>SP</Uf><Cep>13010000</Cep></Endereco></Tomador>"
                + "</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ListaNfse></ConsultarLoteRpsResposta>";
            // A DSF response whose addresses carry only Uf and Cep, deserialized the same way the
            // plug-in reads the DSF reply.
            ConsultarLoteRpsResposta resposta = (ConsultarLoteRpsResposta)new XmlSerializer(typeof(ConsultarLoteRpsResposta)).Deserialize(new StringReader(xml));
            // Item holds the choice element of the response. With ListaNfse present it is the
            // NFS-e list, and the cast would fail if it were anything else.
            nfsetipos.tcInfNfse nfse = ((nfsetipos.ConsultarLoteRpsRespostaListaNfse)plugin.ConverteConsultarLoteRpsResposta(resposta).Item).CompNfse[0].Nfse.InfNfse;
            // A missing country must stay unsent in both converted addresses, rather than becoming
            // a sent default.
            Assert.False(nfse.EnderecoPrestadorServico.CodigoPaisSpecified);
            Assert.False(nfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoPaisSpecified);
        }

        [Theory]
        [InlineData("11111111000111", "00000000007")]
        [InlineData("33333333000133", "202600000000007")]
        public void FormataNumero_TiraOAnoSalvoComplementoNao(String cnpj, String enviado)
        {
            nfsetipos.tcCpfCnpj cpfCnpj = new nfsetipos.tcCpfCnpj { Item = cnpj, ItemElementName = nfsetipos.ItemChoiceType.Cnpj };
            BeltaroConsultarNfseEnvio consulta = new BeltaroConsultarNfseEnvio { ConsultarNfseFaixaEnvio = new nfsetipos.ConsultarNfseFaixaEnvio {
                Prestador = new nfsetipos.tcIdentificacaoPrestador { CpfCnpj = cpfCnpj },
                Faixa = new nfsetipos.ConsultarNfseFaixaEnvioFaixa { NumeroNfseInicial = "202600000000007", NumeroNfseFinal = "202600000000007" } } };
            // For CNPJ 11111111000111 the first four digits are dropped, so 15 digits become 11
            // (00000000007). For CNPJ 33333333000133 the number goes out unchanged.
            Assert.Equal(enviado, plugin.ConverteConsultarNfseEnvio(consulta).Faixa.NumeroNfseInicial);

            BeltaroCancelarNfseEnvio cancelamento = new BeltaroCancelarNfseEnvio { CancelarNfseEnvio = new nfsetipos.CancelarNfseEnvio {
                Pedido = new nfsetipos.tcPedidoCancelamento { InfPedidoCancelamento = new nfsetipos.tcInfPedidoCancelamento {
                    IdentificacaoNfse = new nfsetipos.tcIdentificacaoNfse { Numero = "202600000000007", CpfCnpj = cpfCnpj } } } } };
            // Cancellation formats the NFS-e number by the same prestador rule as the range query.
            Assert.Equal(enviado, plugin.ConverteCancelarNfseEnvio(cancelamento).Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
        }
    }
}
