/*
 * Holds the product and activation data the service sends as public fields. It also holds a title
 * table that every DK_PRODUCT_DATA shares and that is built once, when the type is first used. A
 * title id is read as ProductNameID[productCode, edition]: the product code picks the row and the
 * edition picks the column.
 */
using System;
using IxtaNex;

namespace Diskeeper.Core
{
    /// <summary>
    /// The product data that the service sends (8536).
    /// </summary>
    public class DK_PRODUCT_DATA
    {
        // Title id by [product code, edition]
        private static readonly int[,] _productNameID = BuildProductNameID();

        public uint MajorVersionNumber;
        public uint MinorVersionNumber;
        public uint BuildNumber;
        public uint IncrementalBuildNumber;
        public uint LocalEdition;

        public int DefragSizeLimit;
        public int SimultaneousDefragNumber;
        public int SmartAnalysisPopupPeriod;
        public uint TVE_LowLimit;

        public uint FeatureSet1;
        public uint FeatureSet2;
        public uint FeatureSet3;
        public uint FeatureSet4;

        public bool isTrialware;
        public bool isExpired;
        public uint totalTrialDays;
        public uint trialDaysLeft;
        public bool isActivationExpired;
        public uint isTampered;
        public bool isGuestSystem;
        public uint GuestType;

        public uint profileType;
        public uint profileGrace;
        public uint profileStatus;

        public uint dwReserved1;
        public uint dwReserved2;
        public uint dwReserved3;

        public int productCode;
        public string productName = "";
        public bool isProductVlocity;
        public bool reserved;

        /// <summary>
        /// Returns the one static array, not a copy, so a write through it changes the table for
        /// every instance.
        /// </summary>
        public int[,] ProductNameID
        {
            get { return _productNameID; }
        }

        private static int[,] BuildProductNameID()
        {
            // Both sizes add one because the last product code and the last edition are valid
            // indexes themselves; any index past them throws.
            int[,] table = new int[Constants.PRODUCT_CODE_VLOCITY_ENDPOINT + 1, Constants.ZALVODOR_OEM + 1];

            for (int edition = 0; edition <= Constants.ZALVODOR_OEM; edition++)
            {
                // The editions of the disk product are its titles, Admin to OEM
                table[Constants.PRODUCT_CODE_ZALVODOR, edition] = edition;
                // The other three products ignore the edition, so every column of their row gets
                // the same title id; rows of any other code in range stay 0.
                table[Constants.PRODUCT_CODE_VLOCITY_VM, edition] = Constants.VIRTUAL_TITLE;
                table[Constants.PRODUCT_CODE_VLOCITY_SERVER, edition] = Constants.VLOCITY_SERVER_TITLE;
                table[Constants.PRODUCT_CODE_VLOCITY_ENDPOINT, edition] = Constants.VLOCITY_ENDPOINT;
            }

            return table;
        }
    }

    /// <summary>
    /// The licence activation data that the service sends (8538).
    /// </summary>
    public class DK_ACTIVATION_DATA
    {
        /// <summary>
        /// The strings start empty, so reading one before the service fills it gives "" rather than
        /// null.
        /// </summary>
        public string updateURL = "";
        public string eiid = "";
        public string licenseeName = "";
        public uint licenseActivationType;
        public int UpdateAction;
    }
}
