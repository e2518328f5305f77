namespace App.Security
{
    /// <summary>The obfuscator's string table, whose strings were lost: gives, for each index its callers use, the string the calling code needs there.</summary>
    public static class StringResources
    {
        public static class NativeHelper
        {
            public static string LoadEncryptedString(int index)
            {
                switch (index)
                {
                    case 6356: return "RUL"; // application of the "ModifyRules" parameter (CRulesController.IsAuthorizedForPhoneQueue)
                    default: return string.Empty;
                }
            }
        }
    }
}
