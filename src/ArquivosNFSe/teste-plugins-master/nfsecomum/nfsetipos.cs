// Tipos genéricos ABRASF 2.03 do integrador, no estilo do xsd.exe (somente os membros usados pelos plug-ins).
// Não levam namespace próprio: o documento do BeltaroDMS é lido depois de RemoverTodosNamespaces
// e as respostas ao integrador são serializadas com o namespace da ABRASF.
using System;
using System.Xml.Serialization;

namespace nfsetipos
{
    /// <summary>
    /// The XmlSerializer maps each member of this enum to a tag by its name, so Cpf and Cnpj must
    /// stay spelled exactly as the elements; IncludeInSchema = false keeps it out of generated
    /// schemas.
    /// </summary>
    [XmlType(IncludeInSchema = false)]
    public enum ItemChoiceType
    {
        /// <summary>
        /// First member, so it is the default value of ItemElementName: a tcCpfCnpj built in code
        /// without setting the discriminator is written as Cpf.
        /// </summary>
        Cpf,
        Cnpj,
    }

    public partial class tcCpfCnpj
    {
        /// <summary>
        /// One String carries either document. On reading, the serializer sets ItemElementName to
        /// the tag that appeared. On writing, it takes the tag from ItemElementName, so Item and
        /// ItemElementName must be set together.
        /// </summary>
        [XmlElement("Cnpj", typeof(String))]
        [XmlElement("Cpf", typeof(String))]
        [XmlChoiceIdentifier("ItemElementName")]
        public String Item;

        /// <summary>
        /// The discriminator itself never appears in the XML; it only tells the serializer which
        /// tag Item uses.
        /// </summary>
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    public partial class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    public partial class tcLoteRps
    {
        /// <summary>
        /// The nonNegativeInteger value is kept as a String, so it stays as text and leading zeros
        /// are not lost as they would be in a numeric type.
        /// </summary>
        [XmlElement(DataType = "nonNegativeInteger")]
        public String NumeroLote;
        public tcCpfCnpj CpfCnpj;
        public String InscricaoMunicipal;
        /// <summary>
        /// A value type, so an absent element leaves it at 0.
        /// </summary>
        public int QuantidadeRps;

        /// <summary>
        /// Serialized as a ListaRps element holding one Rps element per entry; with IsNullable =
        /// false a null entry is omitted instead of being written with xsi:nil.
        /// </summary>
        [XmlArrayItem("Rps", IsNullable = false)]
        public tcDeclaracaoPrestacaoServico[] ListaRps;
    }

    public partial class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    public partial class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps;

        /// <summary>
        /// DataType date reads and writes only the yyyy-MM-dd part, so any time of day on the
        /// DateTime is dropped.
        /// </summary>
        [XmlElement(DataType = "date")]
        public DateTime Competencia;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        public tcDadosIntermediario Intermediario;
        public tcDadosConstrucaoCivil ConstrucaoCivil;
        /// <summary>
        /// sbyte fields read as 0 when their element is absent; this one is written only when the
        /// flag below is true.
        /// </summary>
        public sbyte RegimeEspecialTributacao;

        /// <summary>
        /// XmlSerializer convention: a bool named after the member plus Specified is set true when
        /// the element is read and decides whether it is written. For example,
        /// RegimeEspecialTributacao = 1 with the flag false is not sent at all.
        /// </summary>
        [XmlIgnore]
        public bool RegimeEspecialTributacaoSpecified;
        /// <summary>
        /// No Specified flag, so this and IncentivoFiscal are always written, 0 included.
        /// </summary>
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivoFiscal;
    }

    public partial class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps;

        /// <summary>
        /// Date only, as with Competencia.
        /// </summary>
        [XmlElement(DataType = "date")]
        public DateTime DataEmissao;
        public sbyte Status;
        /// <summary>
        /// A null reference member is left out of the output, so an RPS with no replacement simply
        /// has no RpsSubstituido element.
        /// </summary>
        public tcIdentificacaoRps RpsSubstituido;

        /// <summary>
        /// Written as an attribute of the enclosing Rps element rather than as a child element.
        /// </summary>
        [XmlAttribute(DataType = "ID")]
        public String Id;
    }

    public partial class tcIdentificacaoRps
    {
        [XmlElement(DataType = "nonNegativeInteger")]
        public String Numero;
        public String Serie;
        public sbyte Tipo;
    }

    public partial class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;
        public sbyte IssRetido;
        /// <summary>
        /// Unlike IssRetido, which is always written, this is sent only when
        /// ResponsavelRetencaoSpecified is true.
        /// </summary>
        public sbyte ResponsavelRetencao;

        [XmlIgnore]
        public bool ResponsavelRetencaoSpecified;
        public String ItemListaServico;
        /// <summary>
        /// An int, so it depends on CodigoCnaeSpecified to be omitted; a String field such as
        /// ItemListaServico is omitted simply by being null.
        /// </summary>
        public int CodigoCnae;

        [XmlIgnore]
        public bool CodigoCnaeSpecified;
        public String CodigoTributacaoMunicipio;
        public String Discriminacao;
        /// <summary>
        /// Always written; MunicipioIncidencia below is written only with its flag.
        /// </summary>
        public int CodigoMunicipio;
        public String CodigoPais;
        public sbyte ExigibilidadeISS;
        public int MunicipioIncidencia;

        [XmlIgnore]
        public bool MunicipioIncidenciaSpecified;
        public String NumeroProcesso;
        public String tpRetPisCofins;
    }

    public partial class tcValoresDeclaracaoServico
    {
        /// <summary>
        /// The only amount in this class without a Specified flag, so it is always written (0 when
        /// unset); each of the other amounts is written only when its flag is true.
        /// </summary>
        public decimal ValorServicos;
        public decimal ValorDeducoes;

        /// <summary>
        /// For example, ValorDeducoes = 10.50 with ValorDeducoesSpecified left false produces no
        /// ValorDeducoes element.
        /// </summary>
        [XmlIgnore]
        public bool ValorDeducoesSpecified;
        public decimal ValorPis;

        [XmlIgnore]
        public bool ValorPisSpecified;
        public decimal ValorCofins;

        [XmlIgnore]
        public bool ValorCofinsSpecified;
        public decimal ValorInss;

        [XmlIgnore]
        public bool ValorInssSpecified;
        public decimal ValorIr;

        [XmlIgnore]
        public bool ValorIrSpecified;
        public decimal ValorCsll;

        [XmlIgnore]
        public bool ValorCsllSpecified;
        public decimal OutrasRetencoes;

        [XmlIgnore]
        public bool OutrasRetencoesSpecified;
        public decimal ValorIss;

        [XmlIgnore]
        public bool ValorIssSpecified;
        /// <summary>
        /// The XmlSerializer writes decimals in invariant form, so 2.5 is written as 2.5 and not
        /// 2,5 whatever the machine culture.
        /// </summary>
        public decimal Aliquota;

        [XmlIgnore]
        public bool AliquotaSpecified;
        public decimal DescontoIncondicionado;

        [XmlIgnore]
        public bool DescontoIncondicionadoSpecified;
        public decimal DescontoCondicionado;

        [XmlIgnore]
        public bool DescontoCondicionadoSpecified;
    }

    public partial class tcIdentificacaoPrestador
    {
        public tcCpfCnpj CpfCnpj;
        public String InscricaoMunicipal;
    }

    public partial class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public String InscricaoMunicipal;
    }

    public partial class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public String RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    public partial class tcEndereco
    {
        public String Endereco;
        public String Numero;
        public String Complemento;
        public String Bairro;
        /// <summary>
        /// Address codes are ints, each paired with a Specified flag; the text fields are omitted
        /// when null.
        /// </summary>
        public int CodigoMunicipio;

        [XmlIgnore]
        public bool CodigoMunicipioSpecified;
        public String Uf;
        /// <summary>
        /// Numeric here, while tcDadosServico.CodigoPais is a String.
        /// </summary>
        public int CodigoPais;

        [XmlIgnore]
        public bool CodigoPaisSpecified;
        public String Cep;
    }

    public partial class tcContato
    {
        public String Telefone;
        public String Email;
    }

    public partial class tcDadosIntermediario
    {
    }

    public partial class tcDadosConstrucaoCivil
    {
    }

    public partial class EnviarLoteRpsResposta
    {
        /// <summary>
        /// Each element read becomes one entry of Items, typed by its tag: DataRecebimento as
        /// DateTime, ListaMensagemRetorno as its class, and NumeroLote and Protocolo as String.
        /// Because the last two share a type, only ItemsElementName tells them apart when writing.
        /// </summary>
        [XmlElement("DataRecebimento", typeof(DateTime))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("NumeroLote", typeof(String), DataType = "nonNegativeInteger")]
        [XmlElement("Protocolo", typeof(String))]
        [XmlChoiceIdentifier("ItemsElementName")]
        public object[] Items;

        /// <summary>
        /// Parallel to Items: same length and order, e.g. Items {protocol text, a DateTime} with
        /// ItemsElementName {Protocolo, DataRecebimento}. XmlIgnore keeps it out of the XML.
        /// </summary>
        [XmlElement("ItemsElementName")]
        [XmlIgnore]
        public ItemsChoiceType3[] ItemsElementName;
    }

    [XmlType(IncludeInSchema = false)]
    public enum ItemsChoiceType3
    {
        /// <summary>
        /// Names must equal the tags listed on Items.
        /// </summary>
        DataRecebimento,
        ListaMensagemRetorno,
        NumeroLote,
        Protocolo,
    }

    public partial class ListaMensagemRetorno
    {
        /// <summary>
        /// Repeated MensagemRetorno elements directly inside ListaMensagemRetorno, with no further
        /// wrapper.
        /// </summary>
        [XmlElement("MensagemRetorno")]
        public tcMensagemRetorno[] MensagemRetorno;
    }

    public partial class tcMensagemRetorno
    {
        public String Codigo;
        public String Mensagem;
        public String Correcao;
    }

    public partial class ListaMensagemRetornoLote
    {
        [XmlElement("MensagemRetorno")]
        public tcMensagemRetornoLote[] MensagemRetorno;
    }

    public partial class tcMensagemRetornoLote
    {
        /// <summary>
        /// Unlike tcMensagemRetorno, each message here names the RPS it refers to.
        /// </summary>
        public tcIdentificacaoRps IdentificacaoRps;
        public String Codigo;
        public String Mensagem;
    }

    public partial class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public String Protocolo;
    }

    public partial class ConsultarLoteRpsResposta
    {
        /// <summary>
        /// No Specified flag, so it is always written.
        /// </summary>
        public sbyte Situacao;

        /// <summary>
        /// Holds one of three elements. The serializer picks the tag from the object's runtime
        /// type, which is distinct for each tag, so no choice identifier is needed; a null Item
        /// writes none.
        /// </summary>
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("ListaMensagemRetornoLote", typeof(ListaMensagemRetornoLote))]
        [XmlElement("ListaNfse", typeof(ConsultarLoteRpsRespostaListaNfse))]
        public object Item;
    }

    public partial class ConsultarLoteRpsRespostaListaNfse
    {
        /// <summary>
        /// One entry per CompNfse element inside ListaNfse.
        /// </summary>
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse;
    }

    public partial class tcCompNfse
    {
        public tcNfse Nfse;
    }

    public partial class tcNfse
    {
        public tcInfNfse InfNfse;

        /// <summary>
        /// Written as an attribute of the Nfse element.
        /// </summary>
        [XmlAttribute]
        public String versao;
    }

    public partial class tcInfNfse
    {
        [XmlElement(DataType = "nonNegativeInteger")]
        public String Numero;
        public String CodigoVerificacao;
        /// <summary>
        /// With no DataType this is a full xs:dateTime, so unlike DataEmissao of tcInfRps the time
        /// is kept.
        /// </summary>
        public DateTime DataEmissao;

        /// <summary>
        /// Omitted when null.
        /// </summary>
        [XmlElement(DataType = "nonNegativeInteger")]
        public String NfseSubstituida;
        public String OutrasInformacoes;
        public tcValoresNfse ValoresNfse;
        /// <summary>
        /// Sent only when ValorCreditoSpecified is true.
        /// </summary>
        public decimal ValorCredito;

        [XmlIgnore]
        public bool ValorCreditoSpecified;
        public tcEndereco EnderecoPrestadorServico;
        public tcIdentificacaoOrgaoGerador OrgaoGerador;
        /// <summary>
        /// Reuses the RPS declaration type from the lot, so the NFS-e carries the same nested
        /// structure.
        /// </summary>
        public tcDeclaracaoPrestacaoServico DeclaracaoPrestacaoServico;

        /// <summary>
        /// An attribute of InfNfse.
        /// </summary>
        [XmlAttribute(DataType = "ID")]
        public String Id;
    }

    public partial class tcValoresNfse
    {
        public decimal BaseCalculo;

        [XmlIgnore]
        public bool BaseCalculoSpecified;
        public decimal Aliquota;

        [XmlIgnore]
        public bool AliquotaSpecified;
        public decimal ValorIss;

        [XmlIgnore]
        public bool ValorIssSpecified;
        /// <summary>
        /// The only value in tcValoresNfse without a Specified flag, so it is always written.
        /// </summary>
        public decimal ValorLiquidoNfse;
    }

    public partial class tcIdentificacaoOrgaoGerador
    {
        public int CodigoMunicipio;
        public String Uf;
    }

    public partial class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }

    public partial class ConsultarNfseFaixaEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public ConsultarNfseFaixaEnvioFaixa Faixa;

        /// <summary>
        /// The page is kept as text, like the range limits below.
        /// </summary>
        [XmlElement(DataType = "nonNegativeInteger")]
        public String Pagina;
    }

    public partial class ConsultarNfseFaixaEnvioFaixa
    {
        [XmlElement(DataType = "nonNegativeInteger")]
        public String NumeroNfseInicial;

        [XmlElement(DataType = "nonNegativeInteger")]
        public String NumeroNfseFinal;
    }

    public partial class ConsultarNfseFaixaResposta
    {
        /// <summary>
        /// Either the message list or the NFS-e list, chosen by the runtime type.
        /// </summary>
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("ListaNfse", typeof(ConsultarNfseFaixaRespostaListaNfse))]
        public object Item;
    }

    public partial class ConsultarNfseFaixaRespostaListaNfse
    {
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse;
    }

    public partial class CancelarNfseEnvio
    {
        public tcPedidoCancelamento Pedido;
    }

    public partial class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    public partial class tcInfPedidoCancelamento
    {
        public tcIdentificacaoNfse IdentificacaoNfse;
        /// <summary>
        /// Written only when CodigoCancelamentoSpecified is true.
        /// </summary>
        public sbyte CodigoCancelamento;

        [XmlIgnore]
        public bool CodigoCancelamentoSpecified;

        /// <summary>
        /// An attribute of InfPedidoCancelamento.
        /// </summary>
        [XmlAttribute(DataType = "ID")]
        public String Id;
    }

    public partial class tcIdentificacaoNfse
    {
        [XmlElement(DataType = "nonNegativeInteger")]
        public String Numero;
        public tcCpfCnpj CpfCnpj;
        public String InscricaoMunicipal;
        /// <summary>
        /// An int without a flag, so it is always written, 0 when unset.
        /// </summary>
        public int CodigoMunicipio;
    }

    public partial class CancelarNfseResposta
    {
        /// <summary>
        /// Either the message list or RetCancelamento, chosen by the runtime type.
        /// </summary>
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("RetCancelamento", typeof(RetCancelamento))]
        public object Item;
    }

    public partial class RetCancelamento
    {
        /// <summary>
        /// One entry per NfseCancelamento element, with no wrapper.
        /// </summary>
        [XmlElement("NfseCancelamento")]
        public tcCancelamentoNfse[] NfseCancelamento;
    }

    public partial class tcCancelamentoNfse
    {
        public tcConfirmacaoCancelamento Confirmacao;

        /// <summary>
        /// Written as an attribute of NfseCancelamento.
        /// </summary>
        [XmlAttribute]
        public String versao;
    }

    public partial class tcConfirmacaoCancelamento
    {
        public tcPedidoCancelamento Pedido;
        /// <summary>
        /// A full xs:dateTime, time included.
        /// </summary>
        public DateTime DataHora;
    }
}
