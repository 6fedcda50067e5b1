using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class Producers : XPLiteObject
    {
        public Producers(Session session) : base(session) { }

        [Key(true)]
        public int ProducerId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Lists the ProducerLines rows whose ProducerId references this producer.
        /// </summary>
        [Association("Producers-ProducerLines")]
        public XPCollection<ProducerLines> ProducerLinesCollection => GetCollection<ProducerLines>(nameof(ProducerLinesCollection));
    }
}
