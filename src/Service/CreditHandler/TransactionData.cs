/*
 * Holds the mutable state of one credit-handler transaction, such as identifiers, card swipes,
 * tokens, request and result text, reload details and retry counters. Only Status raises
 * PropertyChanged, so listeners hear about status changes and nothing else. The constructor starts
 * each instance with an empty swipe list and the local time of creation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using DataModel;
using Service.Device;

namespace Service.CreditHandler
{
   public class TransactionData : INotifyPropertyChanged
   {
      private CreditHandlerTransactionStatus _status;
      /// <summary>
      /// A plain public field, so assigning it never raises PropertyChanged.
      /// </summary>
      public int                             Id;

      public event PropertyChangedEventHandler PropertyChanged;

      /// <summary>
      /// CallerMemberName fills propertyName with the calling member's name, so a call from the
      /// Status setter reports "Status".
      /// </summary>
      protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
      {
         // With no subscribers the null-conditional call does nothing, so a status change never
         // throws for lack of listeners.
         PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
      }

      public CreditHandlerTransactionStatus Status
      {
         get => _status;
         set
         {
            // Setting the current value again raises no event, so listeners are told only of real
            // transitions.
            if (value != _status)
            {
               _status = value;
               OnPropertyChanged();
            }
         }
      }

      /// <summary>
      /// This flag and every auto-property below change silently and raise no PropertyChanged.
      /// </summary>
      public bool Offline            { get; set; }
      public bool InsufficientFunds  { get; set; }
      public bool IsNotRegistered    { get; set; }
      public bool IsToSRequired      { get; set; }

      public TransactionData()
      {
         // Starts empty rather than null, so swipes can be added at once, though the public setter
         // can still replace the list.
         CardSwipes = new List<CardData>();
         // Local clock time at construction; nothing here updates it later.
         TransactionDate = DateTime.Now;
         Offline = false;
      }

      public string                   TransactionId           { get; set; }
      public string                   AuthorizationCode       { get; set; }
      public string                   TransactionId2          { get; set; }
      public DateTime                 TransactionDate         { get; set; }
      public TransactionType          TransactionType         { get; set; }
      public TransactionMethod        TransactionMethod       { get; set; }
      public List<CardData>           CardSwipes              { get; set; }
      public string                   Barcode                 { get; set; }
      public string                   BadgeNum                { get; set; }
      public string                   Token                   { get; set; }
      public string                   TokenIdentity           { get; set; }
      public string                   Message                 { get; set; }
      public decimal                  ReloadAmount            { get; set; }
      public int                      ReloadTransactionId     { get; set; }
      /// <summary>
      /// May hold a second TransactionData; this class does not keep ReloadTransactionId in step
      /// with it.
      /// </summary>
      public TransactionData          ReloadTransaction       { get; set; }
      public Sale                     Sale                    { get; set; }
      public string                   TransactionRequest      { get; set; }
      public string                   TransactionResult       { get; set; }
      public AccountInfo              StoredValueInfo         { get; set; }
      public string                   PromoCode               { get; set; }
      public int                      NumberOfAttempts        { get; set; }
      public DateTime                 LastAttempt             { get; set; }
      public CardRegistration         CardRegistration        { get; set; }
      public int                      Duration                { get; set; }
   }
}
