// Stand-in for Unigone's CSTAp3XMLEd3 (the generated classes of CSTA phase III XML, ECMA-323 edition 3), namespace CSTAp3XMLEd3.Ed3: a device's forwardings.
namespace CSTAp3XMLEd3.Ed3
{
    public class ForwardList
    {
        public System.Collections.Generic.List<ForwardListItem> ForwardListItem_list { get; } = new System.Collections.Generic.List<ForwardListItem>();

        public int Length => ForwardListItem_list.Count;
    }
}
