/*
 * Wraps one refusal remark string as the object's only property.
 */
namespace ProcessorTaolifeSync
{
    public class RefuseRemark
    {
        public string refuse_remark { get; set; }
    }
}
