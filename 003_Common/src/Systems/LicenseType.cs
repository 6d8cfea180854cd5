/*
 * License kinds, where Trial is an alias with the same value as LicenseEvaluate, 1.
 */
using System.Xml.Serialization;

namespace Common.Systems
{
    public enum LicenseType
    {
        LicenseEvaluate = 1,
        LicensePurchase = 2,
        Trial = LicenseEvaluate
    }
}
