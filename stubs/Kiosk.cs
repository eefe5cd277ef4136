// Stand-in for the kiosk that hands its services to the credit handler: settings in a dictionary,
// transaction records in lists, and registered devices. Used by the example and the tests.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using Service.Configuration;
using Service.Configuration.Enums;
using Service.CreditHandler;
using Service.Device;

namespace Stubs
{
    public class KioskConfiguration : IConfigurationService
    {
        public ConcurrentDictionary<SettingNames, string> Settings { get; } = new ConcurrentDictionary<SettingNames, string>();

        public string GetValue(SettingNames setting)
        {
            return Settings.TryGetValue(setting, out var value) ? value : string.Empty;
        }

        public T GetValue<T>(SettingNames setting, T defaultValue)
        {
            if (!Settings.TryGetValue(setting, out var value))
                return defaultValue;

            // A value that names no member reads as no member, so the factory can report it.
            if (typeof(T).IsEnum)
                return Enum.TryParse(typeof(T), value, true, out var member) ? (T)member : (T)Enum.ToObject(typeof(T), -1);

            var converter = TypeDescriptor.GetConverter(typeof(T));
            try
            {
                return (T)converter.ConvertFromInvariantString(value);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public void SaveToDB(SettingNames setting, string value, bool encrypted, bool system) => Settings[setting] = value;

        public void SetValue(SettingNames setting, string value) => Settings[setting] = value;
    }

    public class KioskCreditHandlerService : ICreditHandlerService
    {
        public ICreditHandlerClient Client { get; set; }
        public ConcurrentQueue<TransactionData> Saved { get; } = new ConcurrentQueue<TransactionData>();
        public ConcurrentQueue<TransactionData> Sales { get; } = new ConcurrentQueue<TransactionData>();
        public ConcurrentQueue<TransactionData> Reloads { get; } = new ConcurrentQueue<TransactionData>();
        public ConcurrentQueue<string> Failures { get; } = new ConcurrentQueue<string>();
        public ConcurrentQueue<string> Reversals { get; } = new ConcurrentQueue<string>();

        public void NewAttempt(TransactionData transaction)
        {
            transaction.NumberOfAttempts++;
            transaction.LastAttempt = DateTime.Now;
            transaction.Status = CreditHandlerTransactionStatus.PROCESSING;
        }

        public void SaveToDB(TransactionData transaction) => Saved.Enqueue(transaction);
        public void SaveSalesToDB(TransactionData transaction) => Sales.Enqueue(transaction);
        public void SaveReloadToDB(TransactionData transaction) => Reloads.Enqueue(transaction);

        /// <summary>
        /// Runs a dependent transaction, such as the card sale that funds a reload, through the
        /// kiosk's client.
        /// </summary>
        public void SubmitTransaction(TransactionData transaction) => Client.ProcessTransaction(transaction);

        public string OnClientFailure(string message)
        {
            Failures.Enqueue(message);
            return message;
        }

        public void ReverseTransaction(string message) => Reversals.Enqueue(message);
    }

    public class KioskDevices : IDeviceService
    {
        public List<object> Devices { get; } = new List<object>();

        public T GetDevice<T>()
        {
            return (T)Devices.Find(x => x is T);
        }
    }
}
