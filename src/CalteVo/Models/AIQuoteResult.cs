/*
 * Holds one quote returned by the service: bill item, unit price, total and note.
 */
namespace CalteVo.Models
{
    public class AIQuoteResult
    {
        public string 清单编码与名称 { get; set; }
        public double 综合单价 { get; set; }
        public double 合价 { get; set; }
        public string 说明 { get; set; }
    }
}
