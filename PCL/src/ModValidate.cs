/*
 * Static entry point that hands a text and its Validate rules to LegacyValidation and returns its
 * result.
 */
using System.Collections.Generic;
using PCLCS.Validation;

namespace PCL;

public static class ModValidate
{
    public static string Validate(string Text, IEnumerable<Validate> ValidateRules)
    {
        return LegacyValidation.Validate(Text, ValidateRules);
    }
}
