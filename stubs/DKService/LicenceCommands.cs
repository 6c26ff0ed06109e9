// Stand-in for the product's DKService: its licence server part. It refuses every product key,
// every activation and every manual activation key; a reminder for later is all it stores.
using System.Collections.Generic;
using System.Xml.Linq;
using Diskeeper.Core;

namespace DKService
{
    public static class LicenceCommands
    {
        private const uint Success = 0;
        private const uint WrongLength = 0xFF000029;
        private const uint WrongProduct = 0xFF00001D;
        private const uint InputTooShort = 0xFF000004;
        private const uint ActivationFailed = 0xFF00002C;

        // A product key is five groups of five characters
        private const int ProductKeyLength = 25;

        public static void Register(Dictionary<uint, CommandHandler> commands)
        {
            commands[(uint)RpcServerUiCommands.kUiCmd_GetActivationStatus] = GetActivationStatus;
            commands[(uint)RpcServerUiCommands.kUiCmd_GetActivationString] = GetActivationString;
            commands[(uint)RpcRequest.SendActivationCode] = SubmitActivationCode;
            commands[(uint)RpcRequest.SendActivationUserResponse] = SetActivationUserResponse;
            commands[(uint)RpcRequest.SendCdKey] = SubmitManualActivation;
        }

        private static void GetActivationStatus(Request request)
        {
            request.Reply((uint)RpcServerUiCommands.kUiCmd_GetActivationStatusCompleted,
                ProductCommands.ActivationPart(request.State, "ActivationData"));
        }

        private static void GetActivationString(Request request)
        {
            request.Reply((uint)RpcServerUiCommands.kUiCmd_GetActivationStringCompleted,
                ProductCommands.ActivationPart(request.State, "ActivationStringData"));
        }

        private static void SubmitActivationCode(Request request)
        {
            string key = request.Arg("ActivationCode").Replace("-", "").Replace(" ", "");
            uint status = key.Length == ProductKeyLength ? WrongProduct : WrongLength;
            XElement activation = ProductCommands.ActivationPart(request.State, "ActivationData");

            request.Reply((uint)RpcServerUiCommands.kUiCmd_SubmitActivationCodeCompleted,
                new XElement("ProductStatus",
                    new XElement("IsActivationRequired", (string)activation.Element("IsActivationRequired") ?? "0"),
                    new XElement("StatusCode", status)));
        }

        private static void SetActivationUserResponse(Request request)
        {
            uint status = ActivationFailed;
            if (request.ArgNumber("DoActivateNow") == 0)
            {
                XElement document = request.State.LoadOrNew(ProductCommands.ActivationDocument, "Activation");
                XElement activation = document.Element("ActivationData");
                if (activation == null)
                {
                    activation = new XElement("ActivationData");
                    document.Add(activation);
                }
                activation.SetElementValue("HoursTillNextReminder", request.ArgNumber("HoursTillNextReminder"));
                request.State.Save(ProductCommands.ActivationDocument, document);
                status = Success;
            }

            request.Reply((uint)RpcServerUiCommands.kUiCmd_SetActivationUserResponseCompleted, AttemptStatus(status));
        }

        private static void SubmitManualActivation(Request request)
        {
            uint status = request.Arg("CdKey").Length == 0 ? InputTooShort : ActivationFailed;
            request.Reply((uint)RpcServerUiCommands.kUiCmd_SubmitManualActivationCompleted, AttemptStatus(status));
        }

        private static XElement AttemptStatus(uint status)
        {
            return new XElement("AttemptStatus", new XElement("StatusCode", status));
        }
    }
}
