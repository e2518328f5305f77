// Stand-in for Unigone's CSTAp3XMLEd3 (the generated classes of CSTA phase III XML, ECMA-323 edition 3), namespace CSTAp3XMLEd3.Ed3: an empty CSTA element (a choice that carries no value).
namespace CSTAp3XMLEd3.Ed3
{
    public class Empty_derivations
    {
        public object Empty { get; set; }
    }
}
