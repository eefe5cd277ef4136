using NLog;
using Service.Configuration;
using Service.Configuration.Enums;
using Service.CreditHandler.USATCardManagementService;
using Service.Device;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Threading.Tasks;

namespace Service.CreditHandler
{
    /// <summary>
    /// This client registers stored value cards with the card management service
    /// </summary>
    public class USATCardManagerClient : DeviceAbstract
        {
        /// <summary>
        /// Declared but never raised in this class; results are reported through the
        /// TransactionData fields and DeviceAlert.
        /// </summary>
        public event EventHandler<CardRegistrationResult> RegistrationSubmitted;
         
        //create an instance of the logger from NLog
        private Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Read on every registration, so setting changes take effect without recreating the
        /// client.
        /// </summary>
        private IConfigurationService configurationService;

        /// <summary>
        /// the last four digits of the card being registered, used in log and alert messages
        /// </summary>
        private string cardLast4 = string.Empty;

        /// <summary>
        /// This group of default settings defines what consumer settings we'll accept when we register a card
        /// </summary>
        private List<PSConsumerSetting> defaultConsumerSettings = new List<PSConsumerSetting>()
        {
                new PSConsumerSetting() { settingId = "1", value = "0" },
                new PSConsumerSetting() { settingId = "2", value = "0" },
                new PSConsumerSetting() { settingId = "3", value = "0" },
                new PSConsumerSetting() { settingId = "4", value = "0" },
                new PSConsumerSetting() { settingId = "5", value = "0" },
                new PSConsumerSetting() { settingId = "6", value = "0" },
                new PSConsumerSetting() { settingId = "7", value = "0" },
                new PSConsumerSetting() { settingId = "8", value = "0" },
                new PSConsumerSetting() { settingId = "9", value = "0" },
                new PSConsumerSetting() { settingId = "10", value = "0" },
        };

        public override event EventHandler<DeviceAlertArgs> DeviceAlert;

        /// <summary>
        /// The Constructor.  Connects to the configuration service
        /// </summary>
        /// <param name="configurationService"></param>
        public USATCardManagerClient(IConfigurationService configurationService)
        {
            this.configurationService = configurationService;
        }

        
        /// <summary>
        /// This will send an instruction to the card management service to register a new Card
        /// </summary>
        /// <param name="reg">The transaction data holding the card registration details</param>
        public async void RegisterNewCard(TransactionData reg)
        {
            //setup a cancellation token
            CancellationTokenSource cts = new CancellationTokenSource();

            // A card number shorter than 4 characters is kept whole. This field is shared, so
            // overlapping registrations overwrite each other's last four digits.
            cardLast4 = string.IsNullOrEmpty(reg.CardRegistration.CardNumber) ? "NULL" : reg.CardRegistration.CardNumber.Substring(Math.Max(0, reg.CardRegistration.CardNumber.Length - 4));

            // Only the timeout is handled here. Other failures are caught inside DoRegistration,
            // which sets the result itself.
            try
            {
                //set it to timeout after 5 seconds
                cts.CancelAfter(5000);

                //This process can take quite a while because we're making a network connection, so this won't be ran on the main command thread
                await this.DoRegistration(reg, cts);

            }
            catch (OperationCanceledException ex)
            {
                // The card number is masked to its last four digits, but email and mobile are
                // logged in full.
                logger.Error(ex, "New card registratation timed out, Metadata: Card #: ***************" + cardLast4 + ", Email Address: " + reg.CardRegistration.EmailAddress + ", Mobile #: " + reg.CardRegistration.MobileNumber);
                DeviceAlert?.Invoke(this, new DeviceAlertArgs("NewCardRegistrationFailed", "Card #: ***************" + cardLast4 + ", Email Address: " + reg.CardRegistration.EmailAddress + ", Mobile #: " + reg.CardRegistration.MobileNumber));
                // The timeout cancels only the wait; a network call already running in the task is
                // not stopped and may still write its result into reg afterwards.
                reg.TransactionResult = $"{RegistrationResult.TIMEOUT}";
                reg.Message = "Registration process has timed out.";
                reg.Status = CreditHandlerTransactionStatus.FAILURE;
            }
        }

        /// <summary>
        /// Attempt to Process the request
        /// </summary>
        /// <param name="reg"></param>
        /// <param name="cts"></param>
        /// <returns></returns>
        private async Task DoRegistration(TransactionData reg, CancellationTokenSource cts)
        {
            // The token prevents the task from starting if it is already cancelled, and ends the
            // wait for it once cancelled; the blocking service calls themselves run on.
            await Task.Factory.StartNew(() =>
            {
                // Declared outside the try so the catch block can put the masked card metadata in
                // its alert.
                string metadata = string.Empty;

                try
                {
                    //Get the URL for the website for Credit Card Registrations
                    string URL = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_CARDREGISTRATIONWEBSITE);

                    //Create a response string to send back to the user
                    string responseString = "Thank you for registering." + Environment.NewLine + "Please login to " + URL + " to complete your new account.";

                    // With no registration website configured, or with registrations disabled, the
                    // method only logs; reg is left unchanged and no alert is raised.
                    if (!string.IsNullOrEmpty(URL))
                    {
                        if (configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_CARDREGISTRATIONSENABLED, false))
                        {
                            if (!string.IsNullOrEmpty(reg.CardRegistration.EmailAddress))
                            {
                                // Metadata for logs and alerts prefers the email address, then the
                                // mobile number, then the card digits alone.
                                metadata = "Card #: ***************" + cardLast4 + ", Email Address: " + reg.CardRegistration.EmailAddress;
                            }
                            else if (!string.IsNullOrEmpty(reg.CardRegistration.MobileNumber))
                            {
                                metadata = "Card #: ***************" + cardLast4 + ", Mobile #: " + reg.CardRegistration.MobileNumber;
                            }
                            else
                            {
                                metadata = "Card #: ***************" + cardLast4;
                            }

                            psPortTypeClient client = GetClient();
                            PSTokenResponse tokenResponse = null;

                            if (client != null)
                            {
                                // The lookup id follows the chosen communication type, not which
                                // field is filled in.
                                string communicationAddress = reg.CardRegistration.CommunicationType == CardRegistrationCommunicationType.Email ? reg.CardRegistration.EmailAddress : reg.CardRegistration.MobileNumber;
                                // A return code of 1 means the user exists; any other code is
                                // treated as a new user.
                                int userCheckResult = client.getUser(communicationAddress, reg.CardRegistration.Password).returnCode;
                                if (userCheckResult == 1)
                                {
                                    //user found, attach the new card to the existing user
                                    tokenResponse = client.registerAnotherCard(
                                    communicationAddress,                                               //Communication Id
                                    reg.CardRegistration.Password,                                      //password
                                    reg.CardRegistration.CardNumber,                                    //CardNumber
                                    reg.CardRegistration.CardSecurityCode);                             //CardSecurityCode
                                }
                                else
                                {
                                    //user not found, create a new user with the new card
                                    tokenResponse = client.createUserWithMobile(
                                    reg.CardRegistration.CardNumber,                                    //CardNumber
                                    reg.CardRegistration.CardSecurityCode,                              //CardSecurityCode
                                    (int)reg.CardRegistration.CommunicationType,                        //CommunicationMethod
                                    reg.CardRegistration.EmailAddress,                                  //emailAddress
                                    reg.CardRegistration.MobileNumber,                                  //mobileNumber
                                    4,                                                                  //Mobile Carrier Id
                                    reg.CardRegistration.FirstName,                                     //firstname
                                    reg.CardRegistration.LastName,                                      //lastname
                                    "YOUR ADDRESS",                                                     //address (not required, but can't have integrity errors)
                                    "YOUR CITY",                                                        //city
                                    "OH",                                                               //state
                                    "00000",                                                            //zip
                                    "US",                                                               //country
                                    reg.CardRegistration.Password,                                      //password
                                    reg.CardRegistration.Password,                                      //password confirmation
                                    defaultConsumerSettings.ToArray());                                 //Array of Consumer Settings
                                }


                                // Assumes the service never returns a null response; a null would
                                // throw and end up in the general catch as an error.
                                if (tokenResponse.returnCode == 1)
                                {
                                    logger.Info("New card registration success.  Response Message: " + tokenResponse.returnMessage + ", MetaData: " + metadata);
                                    reg.TransactionResult = $"{RegistrationResult.SUCCESS}";
                                    // The success message includes the configured website URL.
                                    reg.Message = responseString ?? "";
                                    reg.Status = CreditHandlerTransactionStatus.SUCCESS;
                                    DeviceAlert?.Invoke(this, new DeviceAlertArgs("NewCardRegistrationSuccess", metadata));
                                }
                                else
                                {
                                    logger.Warn("New card registration failed.  Response Message: " + tokenResponse.returnMessage + ", MetaData: " + metadata);
                                    reg.TransactionResult = $"{RegistrationResult.ERROR}";
                                    // The service's own message is passed back to the user on
                                    // failure.
                                    reg.Message = tokenResponse.returnMessage ?? "";
                                    reg.Status = CreditHandlerTransactionStatus.FAILURE;
                                    DeviceAlert?.Invoke(this, new DeviceAlertArgs("NewCardRegistrationFailed", metadata));
                                }
                            }
                            else
                            {
                                logger.Warn("USAT Cardswipe Proximity Credential or USAT Client was null when a registration was attempted");
                                reg.TransactionResult = $"{RegistrationResult.ERROR}";
                                reg.Message = "There was an error processing this request";
                                reg.Status = CreditHandlerTransactionStatus.FAILURE;
                                DeviceAlert?.Invoke(this, new DeviceAlertArgs("NewCardRegistrationFailed", metadata));
                            }
                        }
                        else
                        {
                            logger.Warn("USAT Card Registrations are disabled");
                        }
                    }
                    else
                    {
                        logger.Warn("USAT Configuration unavailable for card replenishments");
                    }

                }
                catch (Exception ex)
                {
                    logger.Error(ex, "An exception was thrown while attempting to register a new stored value card");
                    reg.TransactionResult = $"{RegistrationResult.ERROR}";
                    reg.Message = "There was an error processing this request";
                    reg.Status = CreditHandlerTransactionStatus.FAILURE;
                    DeviceAlert?.Invoke(this, new DeviceAlertArgs("NewCardRegistrationFailed", metadata));
                }
            }, cts.Token).WaitAsync(cts.Token);
        }

        /// <summary>
        /// Returns null if no address is configured or the binding cannot be built; the caller
        /// treats null as a registration error.
        /// </summary>
        private psPortTypeClient GetClient()
        {
            psPortTypeClient client = null;
            
            try
            {
                //Get the URL for the card registration service
                string registrationServiceAddress = configurationService.GetValue(SettingNames.CREDITHANDLER_USAT_CARDREGISTRATIONURI);
                if (!string.IsNullOrEmpty(registrationServiceAddress))
                {
                    //create the binding configuration settings
                    HttpsTransportBindingElement https = new HttpsTransportBindingElement();
                    // Both limits are set to int.MaxValue, so large responses are not rejected for
                    // size.
                    https.MaxBufferSize = Int32.MaxValue;
                    https.MaxReceivedMessageSize = Int32.MaxValue;

                    //create the encoding configuration settings
                    MtomMessageEncodingBindingElement encoding = new MtomMessageEncodingBindingElement()
                    {
                        MessageVersion = MessageVersion.Soap12
                    };

                    //create the custom binding configuration
                    CustomBinding customBinding = new CustomBinding(encoding, https);

                    //create the endpoint address
                    EndpointAddress endpointAddress = new EndpointAddress(registrationServiceAddress);

                    //specify that we'll accept TLS1.2 connections
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                    //create the client
                    client = new psPortTypeClient(customBinding, endpointAddress);

                }
                else
                {
                    logger.Warn("Unable to load client necessary to connect to registration service");
                }
            }
            catch(Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while Creating USAT card registration client");
            }

            return client;

        }
    }
}
