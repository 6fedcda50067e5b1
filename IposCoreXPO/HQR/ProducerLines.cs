/*
 * Persistent producer line with a code and a name.
 */
using DevExpress.Xpo;

namespace IposCoreXPO.HQR
{
    public class ProducerLines : XPLiteObject
    {
        public ProducerLines(Session session) : base(session) { }

        [Key(true)]
        public int ProducerLineId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Child side of Producers-ProducerLines, which fills the producer's
        /// ProducerLinesCollection.
        /// </summary>
        [Association("Producers-ProducerLines")]
        public Producers ProducerId { get; set; }
    }
}
