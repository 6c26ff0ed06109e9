/*
 * Exercises ActivationManager against the service behind ServiceFixture. Each test makes a Send or
 * Request call on the instance from GetInstance and hands Wait.ForEvent the add and remove
 * delegates of the static event its answer should raise. It then checks the fields the manager
 * filled. Two tests first write the activation document into the service's state through the
 * fixture, so their asserts rest on known data. Being in the xUnit collection "service", the class
 * never runs in parallel with the other classes of that collection.
 */
using System;
using Xunit;

namespace IxtaNex.Tests
{
    [Collection("service")]
    public class ActivationTests
    {
        private readonly ServiceFixture _service;
        /// <summary>
        /// The events are static members of ActivationManager, reached through the type, so every
        /// wait below takes a handler-adding and a handler-removing delegate instead of subscribing
        /// on this instance.
        /// </summary>
        private readonly ActivationManager _activation = ActivationManager.GetInstance();

        public ActivationTests(ServiceFixture service)
        {
            _service = service;
        }

        /// <summary>
        /// Each helper pairs one Send call with the event its answer should raise: a product key
        /// with OnUpdatedProductStatus, a CD key with OnUpdatedManualActivationStatusData, and a
        /// now-or-later answer with OnUpdatedActivationAttemptStatusData.
        /// </summary>
        private void SubmitActivationCode(string code)
        {
            Wait.ForEvent(h => ActivationManager.OnUpdatedProductStatus += h, h => ActivationManager.OnUpdatedProductStatus -= h,
                () => _activation.SendActivationCode(code));
        }

        private void SubmitCdKey(string key)
        {
            Wait.ForEvent(h => ActivationManager.OnUpdatedManualActivationStatusData += h, h => ActivationManager.OnUpdatedManualActivationStatusData -= h,
                () => _activation.SendCdKey(key));
        }

        private void RespondToActivation(bool now, int hours)
        {
            Wait.ForEvent(h => ActivationManager.OnUpdatedActivationAttemptStatusData += h, h => ActivationManager.OnUpdatedActivationAttemptStatusData -= h,
                () => _activation.SendActivationUserResponse(now, hours));
        }

        [Fact]
        public void ActivationStatusAndStringAreRead()
        {
            // &amp; is the XML escape of &, so the last assert checks that the string arrives
            // unescaped as AB-12&34. The 1s of IsActivationRequired and bNotifyUser are expected
            // back as true, and 72 and 5 as unsigned values.
            _service.WriteState("activation",
                "<Activation><ActivationData><IsActivationRequired>1</IsActivationRequired><ActivationHoursLeft>72</ActivationHoursLeft>" +
                "<bNotifyUser>1</bNotifyUser><featuresToActivate>5</featuresToActivate></ActivationData>" +
                "<ActivationStringData><ActivationString>AB-12&amp;34</ActivationString></ActivationStringData></Activation>");

            // Status and string come from two separate requests, each paired with its own event,
            // and both run before any assert.
            Wait.ForEvent(h => ActivationManager.OnUpdatedActivationStatusData += h, h => ActivationManager.OnUpdatedActivationStatusData -= h,
                _activation.RequestActivationData);
            Wait.ForEvent(h => ActivationManager.OnUpdatedActivationStringData += h, h => ActivationManager.OnUpdatedActivationStringData -= h,
                _activation.RequestActivationStringData);

            Assert.True(_activation.IsActivationRequired);
            Assert.Equal(72u, _activation.ActivationHoursLeft);
            Assert.True(_activation.bNotifyUser);
            Assert.Equal(5u, _activation.featuresToActivate);
            Assert.Equal("AB-12&34", _activation.activationString);
        }

        [Fact]
        public void EveryProductKeyIsRefusedAsInvalid()
        {
            // A well-formed key of five groups and an empty key get different status codes, but
            // both give the same InvalidKey product status.
            SubmitActivationCode("ABCDE-FGHIJ-KLMNO-PQRST-UVWXY");
            Assert.Equal(0xFF00001Du, _activation.statusCode);
            Assert.Equal(ProductStatus.InvalidKey, _activation.GetProductStatus());

            // An empty key is refused for its length
            SubmitActivationCode("");
            Assert.Equal(0xFF000029u, _activation.statusCode);
            Assert.Equal(ProductStatus.InvalidKey, _activation.GetProductStatus());
        }

        [Fact]
        public void ManualActivationIsRefused()
        {
            // An empty CD key and a non-empty one fail in different ways: the empty one as bad
            // input, the other as a failed activation.
            SubmitCdKey("");
            Assert.Equal(ManualStatus.InvalidDataInput, _activation.GetManualActivationStatus());

            SubmitCdKey("7F3A-99C1");
            Assert.Equal(ManualStatus.ActivationFailed, _activation.GetManualActivationStatus());
        }

        [Fact]
        public void ActivatingNowFailsAndLaterOnlyStoresTheReminder()
        {
            // Resetting the document to a bare root means that the HoursTillNextReminder read at
            // the end can only come from this test's own later answer, not from data that an
            // earlier test wrote.
            _service.WriteState("activation", "<Activation/>");

            // Choosing now with 48 hours gives a nonzero attempt status. Choosing later with the
            // same 48 gives 0 and leaves "48" in ActivationData of the saved document.
            RespondToActivation(true, 48);
            Assert.Equal(0xFF00002Cu, _activation.attemptStatusCode);

            RespondToActivation(false, 48);
            Assert.Equal(0u, _activation.attemptStatusCode);
            // If the later answer stored nothing, ActivationData would be missing, and this line
            // would throw on the inner Element call rather than fail the assert.
            Assert.Equal("48", (string)_service.ReadState("activation").Element("ActivationData").Element("HoursTillNextReminder"));
        }
    }
}
