/*
 * Wraps Google Calendar access for a timeline. It authorizes through OAuth for read-only calendar
 * access, builds a CalendarService from those credentials, and passes it to GoogleApiService to
 * fetch events, the calendar list or color definitions. OAuth tokens are kept on disk in a
 * FileDataStore, keyed by timeline key. Color definitions are fetched once, on the first event
 * request, and reused from CalendarColors afterwards. Every public call builds a new service
 * through GetCalendarService, which authorizes again through GetCredentialsAsync.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Shared.Exceptions;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using ManicTime.GoogleCalendar;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarService
    {
        /// <summary>
        /// The true flag makes keyPath a full folder path rather than one under the user's
        /// application data folder.
        /// </summary>
        private readonly FileDataStore _fileDataStore;
        private readonly string _clientSecret;
        private readonly string _clientId;
        /// <summary>
        /// Stays null until the first GetCalendarEvents call loads it; setting it back to null
        /// makes the next event fetch load the colors again.
        /// </summary>
        private IDictionary<string, ColorDefinition> _calendarColors;

        public IDictionary<string, ColorDefinition> CalendarColors
        {
            get => _calendarColors;
            set => _calendarColors = value;
        }

        public GoogleCalendarService(string keyPath)
        {
            _clientSecret = @"YOUR_CLIENT_SECRET";
            _clientId = @"YOUR_CLIENT_ID.apps.googleusercontent.com";
            _fileDataStore = new FileDataStore(keyPath, true);
        }

        /// <summary>
        /// timelineKey is the user id the tokens are stored under, so each timeline keeps its own
        /// authorization. If no token is stored for that key, the broker starts the interactive
        /// sign-in.
        /// </summary>
        public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
        {
            try
            {
                var secrets = new ClientSecrets
                {
                    ClientId = _clientId,
                    ClientSecret = _clientSecret
                };

                var scopes = new[]
                {
                    CalendarService.Scope.CalendarReadonly
                };

                return await GoogleWebAuthorizationBroker.AuthorizeAsync(secrets, scopes, timelineKey, cancellationToken, _fileDataStore, null).ConfigureAwait(false);
            }
            catch (ArgumentException)
            {
                // An ArgumentException from the broker reaches the caller as a general Exception
                // with a user-facing message.
                throw new Exception("ArgumentException: Could not access stored credentials. Please go to Support on support.example and send email with subject 'GoogleCalendar storage access issue'.");
            }
        }

        public async Task<CalendarEventGroup[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
        {
            // Colors are loaded before events so they can be handed to the event query.
            if (CalendarColors == null)
                await SetColors(timelineKey);

            var calendarService = await GetCalendarService(timelineKey).ConfigureAwait(false);
            return await GoogleApiService.GetCalendarEventsAsync(calendarService, from, to, calendarIds, CalendarColors).ConfigureAwait(false);
        }

        public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
        {
            var calendarService = await GetCalendarService(timelineKey).ConfigureAwait(false);
            var calendars = await GoogleApiService.GetCalendarListAsync(calendarService);
            // Each entry starts unchecked.
            return calendars.Items.Select(ToGoogleCalendarListItem).ToArray();
        }

        private async Task SetColors(string timelineKey)
        {
            var calendarService = await GetCalendarService(timelineKey).ConfigureAwait(false);
            CalendarColors = await GoogleApiService.GetColorsAsync(calendarService);
        }

        /// <summary>
        /// Splits a packed ARGB int into channels, for example 0xFF336699 gives A=255, R=0x33,
        /// G=0x66, B=0x99.
        /// </summary>
        private Color ConvertArgbColor(int argb)
        {
            var systemColor = System.Drawing.Color.FromArgb(argb);
            return Color.FromArgb(systemColor.A, systemColor.R, systemColor.G, systemColor.B);
        }

        private GoogleCalendarListItem ToGoogleCalendarListItem(CalendarListEntry calendarListEntry)
        {
            return new GoogleCalendarListItem
            {
                IsChecked = false,
                Summary = calendarListEntry.Summary,
                Id = calendarListEntry.Id,
                Description = calendarListEntry.Description,
                BackgroundColor = new SolidColorBrush(ConvertArgbColor(ColorHelper.ToArgb(calendarListEntry.BackgroundColor)))
        };
        }

        /// <summary>
        /// The credentials act as the HTTP initializer, so the service's requests carry the user's
        /// token. Passing CancellationToken.None means authorization started here cannot be
        /// cancelled.
        /// </summary>
        private async Task<CalendarService> GetCalendarService(string key)
        {
            var credentials = await GetCredentialsAsync(key, CancellationToken.None);
            return new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = credentials,
                ApplicationName = @"ManicTime Google Calendar",
            });
        }
    }
}
