// Stand-in for the product's DKService: the product data (product.xml, <ProductData>) and the
// activation data (activation.xml, <Activation><ActivationData/><ActivationStringData/></Activation>).
// The product is always a trial, unpaid: no document changes the trial fields, which are computed
// from the InstallTime of the registry.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace DKService
{
    public static class ProductCommands
    {
        private const uint TotalTrialDays = 30;
        public const string ActivationDocument = "activation";
        private const string ProductDocument = "product";
        private const uint ProfileCompleted = 53;

        private static readonly string[] _trialFields = { "isTrialware", "totalTrialDays", "trialDaysLeft", "isExpired" };

        public static void Register(Dictionary<uint, CommandHandler> commands)
        {
            commands[8537] = RequestProductData;
            commands[8539] = RequestActivationData;
            commands[9612] = SetProfileCompleted;
        }

        public static XElement ActivationPart(StateStore state, string name)
        {
            XElement part = state.LoadOrNew(ActivationDocument, "Activation").Element(name);
            return part ?? new XElement(name);
        }

        private static void RequestProductData(Request request)
        {
            // Whatever the document holds, the reply carries one ProductData: its first, with the computed trial fields
            XElement product = request.State.LoadOrNew(ProductDocument, "ProductData").DescendantsAndSelf("ProductData").FirstOrDefault()
                ?? new XElement("ProductData");
            product.Descendants("ProductData").Remove();
            foreach (string field in _trialFields)
            {
                product.Elements(field).Remove();
            }

            uint daysLeft = TrialDaysLeft(request.State);
            product.Add(new XElement("isTrialware", 1),
                        new XElement("totalTrialDays", TotalTrialDays),
                        new XElement("trialDaysLeft", daysLeft),
                        new XElement("isExpired", daysLeft == 0 ? 1 : 0));
            request.Reply(8536, product);
        }

        private static uint TrialDaysLeft(StateStore state)
        {
            long installTime;
            long.TryParse(RegistryCommands.Lookup(state, "", "InstallTime"), out installTime);
            double daysUsed = (DateTime.UtcNow - new DateTime(1970, 1, 1).AddSeconds(installTime)).TotalDays;
            return daysUsed >= TotalTrialDays ? 0 : TotalTrialDays - (uint)Math.Max(0, daysUsed);
        }

        private static void RequestActivationData(Request request)
        {
            request.Reply(8538, ActivationPart(request.State, "ActivationData"));
        }

        private static void SetProfileCompleted(Request request)
        {
            XElement product = request.State.LoadOrNew(ProductDocument, "ProductData");
            product.SetElementValue("profileStatus", ProfileCompleted);
            request.State.Save(ProductDocument, product);
        }
    }
}
