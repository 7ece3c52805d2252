/*
 * Holds compile-time string constants for the version parts and product metadata. VERSION_NUMBER
 * is a separate literal, so it must be edited together with the four parts to keep them matching.
 */
namespace Ixnevia.Client
{
    internal class VersionNumber
    {
        
		public const string VERSION_MAJ = "0";
        public const string VERSION_MIN = "85";
        public const string VERSION_BLD = "199";
        public const string VERSION_REL = "0";

        public const string VERSION_NUMBER = "0.85.199.0";
        public const string COMPANY_NAME = "Ixnevia LTD";
        public const string COPYRIGHT = "Copyright Ixnevia © 2014";
        public const string PRODUCT_NAME = "Ixnevia";
        public const string ASSEMBLY_CONFIGURATION = "Release";
    }
}
