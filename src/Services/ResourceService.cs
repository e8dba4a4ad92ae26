/*
 * A static registry for downloader resources: localized strings, links, slider slides, button
 * images, container parts and boxes, and the main-window and progress-bar bitmaps. Add methods
 * fill the shared collections, and a repeated string or button key replaces the earlier entry.
 * Strings and button URLs pass through XMLService.ReplaceCustomValues before they are stored.
 * Getters fall back to the key itself, null, zero or an empty margin when a key is unknown. Init
 * reads StateService.MainWindow and three StateService image entries, so those must be set before
 * it runs.
 */
using BrivoTra.Classes.XMLObjects;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Imaging;

namespace BrivoTra.Services
{
    public static class ResourceService
    {
        /// <summary>
        /// Values are stored after custom-value replacement, so GetString returns the final text
        /// without further processing.
        /// </summary>
        static Dictionary<string, string> Strings = new Dictionary<string, string>();
        static List<XO_Link> Links = new List<XO_Link>();
        internal static BitmapImage MW_BackgroundImage;
        internal static BitmapImage PB_BackgroundImage;
        internal static BitmapImage PB_FillImage;
        internal static List<XO_ContainerPart> ClientContainerParts = new List<XO_ContainerPart>();
        internal static List<XO_ContainerBox> ClientContainerBoxes = new List<XO_ContainerBox>();

        /// <summary>
        /// Appends without a duplicate check, so parts stay in the order they were added, and the
        /// same part added twice appears twice.
        /// </summary>
        internal static void AddContainerPart(string PartURL, string Offset, string prefix, string sPath = "", bool keepAfterExtract = false)
        {
            ClientContainerParts.Add(new XO_ContainerPart(PartURL, Offset, prefix, sPath, keepAfterExtract));
        }

        internal static void AddContainerBox(string sPrefix, int nCount)
        {
            ClientContainerBoxes.Add(new XO_ContainerBox(sPrefix, nCount));
        }

        public static string GeneralDownloadError()
        {
            return "An error has occured. The error message was send to talmenia. Please try restarting the download.";
        }

        static List<XO_SliderSlide> SliderSlides = new List<XO_SliderSlide>();
        /// <summary>
        /// Returns the live shared list rather than a copy, so changes made by a caller alter what
        /// every other caller sees.
        /// </summary>
        internal static List<XO_SliderSlide> GetSliderList()
        {
            return SliderSlides;
        }

        /// <summary>
        /// The index must be within 0 to Count-1; any other value makes the List indexer throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        internal static XO_SliderSlide GetSlide(int index)
        {
            return SliderSlides[index];
        }

        /// <summary>
        /// BeginInvoke only queues the loads on the UI dispatcher and returns at once. The three
        /// bitmap fields stay null until the dispatcher runs the delegate, and that delegate
        /// dereferences the three StateService image entries.
        /// </summary>
        internal static void Init()
        {
            StateService.MainWindow.Dispatcher.BeginInvoke((System.Windows.Forms.MethodInvoker)delegate()
            {
                MW_BackgroundImage = LoadImage(StateService.MainBackgroundImage.Url);
                PB_BackgroundImage = LoadImage(StateService.ProgressBarBackImage.Url);
                PB_FillImage = LoadImage(StateService.ProgressBarFillImage.Url);
            });
        }

        static Dictionary<string, string> XMLLoadErrorByLanguage = new Dictionary<string, string>()
        {
            {"en","Failed to load downloader settings. Please contact talmenia support."},
            {"de","Es konnte keine Verbindung zum Server hergestellt werden. Bitte überprüfe deine Internetverbindung."},
            {"es","Error al cargar las opciones de la descarga. Por favor contacta con el soporte de talmenia."},
            {"fr","Erreur de chargement des paramètres. Veuillez contacter le support de talmenia."},
            {"pl","Problem z zaladowaniem ustawien. Prosze sie skontaktowac z supportem talmenia."},
            {"ru","Не удалось загрузить параметры загрузчика. Обратитесь в службу поддержки talmenia."},
            {"it","Impossibile caricare le impostazioni del downloader. Si prega di contattare il supporto talmenia."}
        };
        /// <summary>
        /// Looks up the current country code and falls back to English for any code not in the
        /// table. For example, "nl" gets the "en" text, while "de" gets the German entry.
        /// </summary>
        internal static string GetXMLLoadError()
        {
            if (!XMLLoadErrorByLanguage.ContainsKey(UtilService.GetCountryCode()))
            {
                return XMLLoadErrorByLanguage["en"];
            }
            return XMLLoadErrorByLanguage[UtilService.GetCountryCode()];
        }

        /// <summary>
        /// A repeated key overwrites the earlier value instead of throwing, so whichever call comes
        /// last decides the stored text.
        /// </summary>
        internal static void AddString(string key, string value)
        {
            if (Strings.ContainsKey(key))
            {
                Strings[key] = XMLService.ReplaceCustomValues(value);
            }
            else
            {
                Strings.Add(key, XMLService.ReplaceCustomValues(value));
            }
        }

        internal static void AddSlide(XO_SliderSlide slide)
        {
            SliderSlides.Add(slide);
        }

        static Dictionary<string, ImageFile> ButtonImageURLs = new Dictionary<string, ImageFile>();

        /// <summary>
        /// Stores a fresh ImageFile built from the argument with only Url replaced. Later changes
        /// to the caller's object do not reach the stored entry.
        /// </summary>
        internal static void AddButton(string key, ImageFile imageFile)
        {
            if (ButtonImageURLs.ContainsKey(key))
            {
                ButtonImageURLs[key] = new ImageFile(XMLService.ReplaceCustomValues(imageFile.Url), imageFile.Margin, imageFile.Width, imageFile.Height);
            }
            else
            {
                ButtonImageURLs.Add(key, new ImageFile(XMLService.ReplaceCustomValues(imageFile.Url), imageFile.Margin,imageFile.Width,imageFile.Height));
            }
        }

        /// <summary>
        /// Builds a new bitmap from the stored URL on every call, with no caching. An unknown key
        /// returns null, so callers must handle a missing image.
        /// </summary>
        internal static BitmapImage GetButtonImage(string key)
        {
            if (!ButtonImageURLs.ContainsKey(key))
            {
                return null;
            }
            return LoadImage(ButtonImageURLs[key].Url);
        }

        internal static Thickness GetButtonMargin(string key)
        {
            if (!ButtonImageURLs.ContainsKey(key))
            {
                return new Thickness(0d, 0d, 0d, 0d);
            }
            return ButtonImageURLs[key].Margin;
        }

        internal static int GetButtonWidth(string key)
        {
            if (!ButtonImageURLs.ContainsKey(key))
            {
                return 0;
            }
            return ButtonImageURLs[key].Width;
        }

        internal static int GetButtonHeight(string key)
        {
            if (!ButtonImageURLs.ContainsKey(key))
            {
                return 0;
            }
            return ButtonImageURLs[key].Height;
        }

        /// <summary>
        /// An unknown key comes back unchanged. A string that was never registered therefore shows
        /// its key text rather than failing.
        /// </summary>
        public static string GetString(string key)
        {
            if (!Strings.ContainsKey(key)) return key;
            return Strings[key];
        }

        internal static void AddLink(XO_Link link)
        {
            Links.Add(link);
        }

        internal static List<XO_Link> GetLinkList()
        {
            return Links;
        }

        /// <summary>
        /// new Uri throws UriFormatException for a relative or malformed string, so every URL
        /// stored for images must be absolute. The BeginInit/EndInit pair is required around
        /// setting UriSource.
        /// </summary>
        internal static BitmapImage LoadImage(string url)
        {
            BitmapImage imageBitmap = new BitmapImage();
            imageBitmap.BeginInit();
            imageBitmap.UriSource = new Uri(url);
            imageBitmap.EndInit();

            return imageBitmap;
        }
    }
}
