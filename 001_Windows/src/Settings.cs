/*
 * Holds the configuration classes: database connection, backup schedule, log retention, receipt
 * printing and per-machine login choices. Nullable flags and the getter methods turn missing or
 * out-of-range stored values into fixed defaults when read, so the raw properties can hold
 * anything.
 */
using System;
using System.Collections.Generic;
using BelvoVex.Utils;

namespace BelvoVex
{
    public class MongoServerSetting
    {
        public string host { get; set; } = "";
        public int port { get; set; } = 27017;
    }

    public class DbSettings
    {
        /// <summary>
        /// Starts with one server entry whose host is empty, on port 27017.
        /// </summary>
        public List<MongoServerSetting> servers { get; set; } = [new MongoServerSetting()];
        public string authDb { get; set; } = "admin";
        public string authId { get; set; } = "admin";
        public string authPassword { get; set; } = "";
        public string replicaSet { get; set; } = "rs0";
    }

    public class BackupSettings
    {
        public const bool defaultEnabled = true;

        //Null until the admin picks, so a config saved before this existed turns it on rather than silently off.
        public bool? enabled { get; set; } = null;

        /// <summary>
        /// Backup time of day, and the day of the week used by cycles that need one.
        /// </summary>
        public int hour { get; set; } = 0;
        public int minute { get; set; } = 0;
        public int dayOfWeek { get; set; } = 0;

        public bool keepDaysIsCustom { get; set; } = false;

        public string directory { get; set; } = "";
        public BackupCycle cycle { get; set; } = BackupCycle.Hourly;
        public int keepDays { get; set; } = 5;

        public bool isEnabled()
        {
            // A null value, as when the setting was never saved, is read as enabled.
            return enabled ?? defaultEnabled;
        }

        public BackupCycle getCycle()
        {
            // An out-of-range stored number falls back to Hourly instead of passing an undefined
            // cycle on.
            return Enum.IsDefined(cycle) ? cycle : BackupCycle.Hourly;
        }
    }

    //Unset flags count as on, and days default to 90.
    public class RetentionSettings
    {
        public const int minDays = 10;
        public const int maxDays = 3650;
        public const int defaultDays = 90;
        public const bool defaultEnabled = true;

        public bool? chargeRequestEnabled { get; set; }
        public bool? systemLogEnabled { get; set; }
        public bool? clientLogEnabled { get; set; }
        public bool? messageEnabled { get; set; }

        public int chargeRequestDays { get; set; } = defaultDays;
        public int systemLogDays { get; set; } = defaultDays;
        public int clientLogDays { get; set; } = defaultDays;
        public int messageDays { get; set; } = defaultDays;

        public bool isEnabled(PurgeTarget target)
        {
            // Any target not listed here counts as enabled.
            return target switch
            {
                PurgeTarget.ChargeRequest => chargeRequestEnabled ?? defaultEnabled,
                PurgeTarget.SystemLog => systemLogEnabled ?? defaultEnabled,
                PurgeTarget.ClientLog => clientLogEnabled ?? defaultEnabled,
                PurgeTarget.Message => messageEnabled ?? defaultEnabled,
                _ => true,
            };
        }

        public int getDays(PurgeTarget target)
        {
            // Every value returned, including an unlisted target's default, passes through clamp.
            return clamp(target switch
            {
                PurgeTarget.ChargeRequest => chargeRequestDays,
                PurgeTarget.SystemLog => systemLogDays,
                PurgeTarget.ClientLog => clientLogDays,
                PurgeTarget.Message => messageDays,
                _ => defaultDays,
            });
        }

        /// <summary>
        /// Stores days as given, unclamped. Clamping happens only on read through getDays, and an
        /// unlisted target changes nothing.
        /// </summary>
        public void set(PurgeTarget target, bool enabled, int days)
        {
            switch (target)
            {
                case PurgeTarget.ChargeRequest:
                    chargeRequestEnabled = enabled;
                    chargeRequestDays = days;
                    break;
                case PurgeTarget.SystemLog:
                    systemLogEnabled = enabled;
                    systemLogDays = days;
                    break;
                case PurgeTarget.ClientLog:
                    clientLogEnabled = enabled;
                    clientLogDays = days;
                    break;
                case PurgeTarget.Message:
                    messageEnabled = enabled;
                    messageDays = days;
                    break;
            }
        }

        //Zero or negative falls back to the default; anything else is kept within the bounds.
        static int clamp(int days)
        {
            // For example, 5 gives 10, 0 or -3 gives 90, and 5000 gives 3650.
            return days > 0 ? Math.Clamp(days, minDays, maxDays) : defaultDays;
        }
    }

    public class ReceiptSettings
    {
        public const int defaultPaperMm = 80;

        /// <summary>
        /// The only widths getPaperMm accepts.
        /// </summary>
        public static readonly int[] paperSizes = [80, 58];

        public int paperMm { get; set; } = defaultPaperMm;
        public string printerName { get; set; } = "";

        public int getPaperMm()
        {
            // Any width not in paperSizes, such as 70, is read as 80.
            return Array.Exists(paperSizes, i => i == paperMm) ? paperMm : defaultPaperMm;
        }
    }

    public class Settings
    {
        public string language { get; set; } = "vi-vn";

        public bool autoLogin { get; set; } = false;
        public string id { get; set; } = "";

        public string pw { get; set; } = "";
        public DbSettings db { get; set; } = new DbSettings();

        /// <summary>
        /// Identifies which counter this machine acts as.
        /// </summary>
        public string counterId { get; set; } = "";

        //Picked on the login screen and kept across restarts.
        public string storeId { get; set; } = "";

        public BackupSettings backup { get; set; } = new BackupSettings();

        public RetentionSettings retention { get; set; } = new RetentionSettings();

        //Printer choice is this machine's own, not the store's.
        public ReceiptSettings receipt { get; set; } = new ReceiptSettings();
    }
}
