/*
 * Init loads one XML string and walks the children of the BrivoTra root in a fixed order. It
 * writes settings into StateService and registers container parts, boxes, prerequisites, slides,
 * strings, button images and links through ResourceService. Tracking custom values and GameName
 * are stored before any text goes through ReplaceCustomValues, so its tokens resolve against this
 * document. Layout fallbacks chain: SystemInformation's default top depends on PathSelectorInfo,
 * and GameSetup's depends on both. Any exception ends parsing, is reported through TrackingService
 * and yields false, leaving earlier writes in place. IsNumeric guards width and height parsing,
 * and AreClose compares values with tolerance.
 */
using BrivoTra.Classes.XMLObjects;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Xml;

namespace BrivoTra.Services
{
    /// <summary>
    /// Parses the wizard's XML configuration into StateService and ResourceService. Every value is
    /// read from children of the root element BrivoTra, and most settings are written as the
    /// document is walked.
    /// </summary>
    public static class XMLService
    {
        /// <summary>
        /// Becomes true after the first Init that finds a Tracking element and then stays true for
        /// the process. Later calls skip the whole Tracking block and keep the first URL, method,
        /// progress settings and custom values.
        /// </summary>
        static bool IgnoreTracking = false;

        /// <summary>
        /// Returns true only when every step succeeds. Elements read through SelectNodes(...)[0]
        /// without a check are required: when one is missing the indexer yields null, reading
        /// InnerText throws, and the catch turns that into false. Several optional elements, when
        /// absent or not "yes", leave the earlier StateService value untouched instead of resetting
        /// it, so repeated calls build on each other.
        /// </summary>
        public static bool Init(string xml)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // Malformed XML makes LoadXml throw an XmlException, which the catch below reports
                // and turns into false before any state is written.
                doc.LoadXml(xml);
                if (!IgnoreTracking)
                {
                    // XPath paths here are relative to the document node, so every lookup needs
                    // the root element to be named BrivoTra. Under any other root name every path
                    // misses, and the first required element then fails Init.
                    var tracking = doc.SelectSingleNode("BrivoTra/Tracking");

                    if (tracking != null)
                    {
                        // The flag is set before any attribute is read, so if a read below throws,
                        // later Init calls still skip this block.
                        IgnoreTracking = true;

                        StateService.TrackingEnabled = true;

                        StateService.TrackingURL = tracking.Attributes["url"].Value;
                        // The comparison is exact and case-sensitive: only "GET" selects GET, and
                        // any other value, such as "get", selects POST. A missing url or method
                        // attribute throws and fails Init.
                        StateService.TrackingHTTPMethod = tracking.Attributes["method"].Value == "GET" ? TrackingHTTPMethod.GET : TrackingHTTPMethod.POST;

                        // Both progress children are required and parsed as integers with the
                        // current culture; a missing child or non-integer text throws.
                        StateService.TrackingDownloadProgress = int.Parse(tracking.SelectSingleNode("TrackDownloadProgress").InnerText);
                        StateService.TrackingInstallProgress = int.Parse(tracking.SelectSingleNode("TrackInstallProgress").InnerText);

                        XmlNodeList trackingCustomValues = tracking.SelectNodes("TrackCustomValue");

                        if (trackingCustomValues != null)
                        {
                            foreach (XmlNode cVal in trackingCustomValues)
                            {
                                // Each entry maps the name attribute to the element text.
                                // ReplaceCustomValues later turns {custom:name} into that text, so
                                // these entries must be stored before any replacement below.
                                StateService.TrackingCustomValues.Add(cVal.Attributes["name"].Value, cVal.InnerText);
                            }
                        }
                    }
                }

                // Only the exact text "yes" enables the debug file. "Yes", "no" or an absent
                // element leaves CreateDebugFile as it was, and nothing here sets it back to
                // false.
                if (doc.SelectSingleNode("BrivoTra/CreateDebugFile") != null && doc.SelectNodes("BrivoTra/CreateDebugFile")[0].InnerText.Equals("yes"))
                {
                    StateService.CreateDebugFile = true;
                }

                // Required. It is stored before the first ReplaceCustomValues call so that
                // {gamename} in the texts below resolves to this name.
                StateService.GameName = doc.SelectNodes("BrivoTra/GameName")[0].InnerText;

                //Optional
                if (doc.SelectSingleNode("BrivoTra/GameVersion") != null)
                {
                    // When the element is absent, GameVersion keeps its previous value.
                    StateService.GameVersion = doc.SelectNodes("BrivoTra/GameVersion")[0].InnerText;
                }

                // Required. Its {custom:...}, {hwuuid}, {hwid}, {duid} and {gamename} tokens are
                // substituted before the text is stored.
                StateService.WebsiteOnComplete = ReplaceCustomValues(doc.SelectNodes("BrivoTra/WebsiteOnComplete")[0].InnerText);

                StateService.DefaultInstallPath = doc.SelectNodes("BrivoTra/DefaultDir")[0].InnerText;

                //Optional
                StateService.DefaultInstallParentPath = doc.SelectNodes("BrivoTra/DefaultParentDir").Count > 0 ? doc.SelectNodes("BrivoTra/DefaultParentDir")[0].InnerText : null;

                //Optional
                if (doc.SelectSingleNode("BrivoTra/ShowGameRequiresAdmin") != null && doc.SelectNodes("BrivoTra/ShowGameRequiresAdmin")[0].InnerText.Equals("yes"))
                {
                    // Only the exact text "yes" sets the flag; otherwise it keeps its previous
                    // value.
                    StateService.ShowGameRequiresAdmin = true;
                }

                // Required and token-substituted like WebsiteOnComplete.
                StateService.ResumeShortcutName = ReplaceCustomValues(doc.SelectNodes("BrivoTra/ResumeShortcutName")[0].InnerText);

                // RunOnComplete and CreateShortcutTarget are stored verbatim, while the shortcut
                // name between them goes through ReplaceCustomValues. A token inside a target path
                // therefore stays literal.
                StateService.RunOnComplete = doc.SelectNodes("BrivoTra/RunOnComplete")[0].InnerText;
                StateService.CreateShortcutName = ReplaceCustomValues(doc.SelectNodes("BrivoTra/CreateShortcutName")[0].InnerText);
                StateService.CreateShortcutTarget = doc.SelectNodes("BrivoTra/CreateShortcutTarget")[0].InnerText;

                // Required; a non-integer text or a value outside the Int32 range throws and fails
                // Init.
                StateService.MaxDownloadThreads = int.Parse(doc.SelectNodes("BrivoTra/MaxDownloadThreads")[0].InnerText);

                // The Part nodes are collected now but processed only after the container's size
                // and install attributes have been applied.
                XmlNodeList parts = doc.SelectNodes("BrivoTra/ClientContainer/Part");


                // The ClientContainer element itself is required: if it is missing,
                // SelectSingleNode returns null and reading Attributes throws. Each of its three
                // attributes is optional and, when absent, leaves the matching ClientContainer
                // value as it was.
                if (doc.SelectSingleNode("BrivoTra/ClientContainer").Attributes["clientContainerSize"] != null)
                {
                    // Sizes are parsed as Int64, so values beyond the Int32 range, such as
                    // 5000000000, are accepted.
                    StateService.ClientContainer.ContainerDownloadSize = Int64.Parse(doc.SelectSingleNode("BrivoTra/ClientContainer").Attributes["clientContainerSize"].Value);
                }

                if (doc.SelectSingleNode("BrivoTra/ClientContainer").Attributes["clientInstallSize"] != null)
                {
                    StateService.ClientContainer.ClientInstallSize = Int64.Parse(doc.SelectSingleNode("BrivoTra/ClientContainer").Attributes["clientInstallSize"].Value);
                }
                if (doc.SelectSingleNode("BrivoTra/ClientContainer").Attributes["installAfterExtract"] != null)
                {
                    // Convert.ToBoolean on a string accepts "true" or "false" in any letter case;
                    // "yes" or "1" throws a FormatException and fails Init. This flag later
                    // decides whether the App* elements are read.
                    StateService.ClientContainer.InstallAfterExtract = Convert.ToBoolean(doc.SelectSingleNode("BrivoTra/ClientContainer").Attributes["installAfterExtract"].Value);
                }

                foreach (XmlNode cPart in parts)
                {

                    // numFiles and containername are mandatory on every Part. The first Part
                    // missing one throws with a message naming it, and parts registered earlier in
                    // the loop stay registered.
                    if (cPart.Attributes == null)
                    {
                        throw new Exception("Unable to parse ClientContainer - All Attributes are missing!!!");
                    }

                    if (cPart.Attributes["numFiles"] == null)
                    {
                        throw new Exception("Unable to parse ClientContainer - Attribute: numFiles is missing/empty!");
                    }

                    if (cPart.Attributes["containername"] == null)
                    {
                        throw new Exception("Unable to parse ClientContainer - Attribute: containername is missing/empty!");
                    }

                    // Create the parts
                    var baseUrl = cPart.InnerText;
                    var containerName = cPart.Attributes["containername"].Value;
                    // Parsed with the current culture, so a non-integer count throws. A count of
                    // zero or less adds no parts but still adds the box below.
                    var numFiles = int.Parse(cPart.Attributes["numFiles"].Value);
                    // noextract and nocleanup act by presence alone: noextract with any value,
                    // even "false", moves the part to the non-extract branch. nocleanup with any
                    // value sets noCleanup. path is used only by the non-extract branch.
                    var extract = cPart.Attributes["noextract"] == null;
                    var relPath = cPart.Attributes["path"] == null ? "" : cPart.Attributes["path"].Value;
                    var noCleanup = cPart.Attributes["nocleanup"] != null;
                    // The extract branch builds numbered file names: an index below 10 gets a
                    // leading zero, and larger ones print as is. For baseUrl "files/",
                    // containername "data" and numFiles 12, the URLs run from files/data_00.ga
                    // through files/data_09.ga, then files/data_10.ga and files/data_11.ga. The
                    // part id is the plain index string, "0" to "11".
                    for (var i = 0; i < numFiles; i++)
                    {
                        if (extract)
                        {
                            ResourceService.AddContainerPart(baseUrl + containerName + "_" + (i <= 9 ? "0" + i : i.ToString()) + ".ga", i.ToString(), containerName, "", noCleanup);
                        }
                        else
                        {
                            // Without extraction every iteration adds the same URL, baseUrl
                            // followed by containername, differing only in the id string. relPath
                            // is passed through and noCleanup is forced to false, so nocleanup has
                            // no effect here.
                            ResourceService.AddContainerPart(baseUrl + containerName, i.ToString(), containerName, relPath, false);
                        }
                    }

                    // Finally add a new Box
                    ResourceService.AddContainerBox(containerName, numFiles);
                }

                //Add Prerequisites
                foreach (XmlNode cPart in doc.SelectNodes("BrivoTra/Prerequisites/Part"))
                {
                    // Defaults to the empty string so ReplaceCustomValues, which needs non-null
                    // text, gets a string even for a Part without a param attribute.
                    string param = "";
                    if(cPart.Attributes != null && cPart.Attributes["param"] != null)
                    {
                        param = cPart.Attributes["param"].Value;
                    }

                    // The Part's inner text is stored unchanged; only the parameter string has its
                    // tokens replaced.
                    StateService.Prerequisites.Add(new PreReqs(cPart.InnerText, ReplaceCustomValues(param)));
                }

                //default layout settings
                int defaultTopMargin = 400, defaultSecondTopMargin = 140, defaultWidth = 340;
                // These defaults feed the fallback margins, sizes, colours and opacity of the
                // layout blocks below. With top 400 and second value 140, the default path
                // selector margin string is "400,140,0,0".
                string defaultBackColor = "Transparent";
                float defaultOpacity = 1;

                // Used as the fontcolor fallback and as the colour assigned in the else branches
                // below; it becomes Black only for the Dark design.
                var defaultFontColor = "White";
                // When the element is absent, DefaultDesign keeps its previous value, and that
                // value still decides the font colour below.
                if (doc.SelectSingleNode("BrivoTra/DefaultDesign") != null)
                {
                    StateService.DefaultDesign = doc.SelectNodes("BrivoTra/DefaultDesign")[0].InnerText;
                }

                // The match is ordinal and case-sensitive, so "dark" keeps White.
                if (StateService.DefaultDesign.Equals("Dark"))
                {
                    defaultFontColor = "Black";
                }

                // Required; parsed as an integer with the current culture.
                StateService.LinksStartXOffset = int.Parse(doc.SelectNodes("BrivoTra/LinksStartXOffset")[0].InnerText);

                var backgroundImage = doc.SelectSingleNode("BrivoTra/BackgroundImage");
                // Each image block takes its path from the element text. Its margin string goes to
                // UtilService.ConvertToThickness and defaults to "0,0,0,0". Width and height
                // default to 0 when absent or rejected by IsNumeric. Text that IsNumeric accepts
                // but int.Parse rejects, such as "12.5", still throws and fails Init. When the
                // element is absent, MainBackgroundImage keeps its previous value.
                if (backgroundImage != null)
                {
                    StateService.MainBackgroundImage = new ImageFile(
                        backgroundImage.InnerText,
                        UtilService.ConvertToThickness((backgroundImage.Attributes != null && backgroundImage.Attributes["margin"] != null ? backgroundImage.Attributes["margin"].Value : "0,0,0,0")),
                        int.Parse(backgroundImage.Attributes != null && backgroundImage.Attributes["width"] != null && IsNumeric(backgroundImage.Attributes["width"].Value) ? backgroundImage.Attributes["width"].Value : "0"),
                        int.Parse(backgroundImage.Attributes != null && backgroundImage.Attributes["height"] != null && IsNumeric(backgroundImage.Attributes["height"].Value) ? backgroundImage.Attributes["height"].Value : "0")
                    );
                }

                var progressBarBackImage = doc.SelectSingleNode("BrivoTra/ProgressBarBackground");

                // Same pattern as the background image; an absent element leaves
                // ProgressBarBackImage as it was.
                if (progressBarBackImage != null)
                {
                    StateService.ProgressBarBackImage = new ImageFile(
                        progressBarBackImage.InnerText,
                        UtilService.ConvertToThickness((progressBarBackImage.Attributes != null && progressBarBackImage.Attributes["margin"] != null ? progressBarBackImage.Attributes["margin"].Value : "0,0,0,0")),
                        int.Parse(progressBarBackImage.Attributes != null && progressBarBackImage.Attributes["width"] != null && IsNumeric(progressBarBackImage.Attributes["width"].Value) ? progressBarBackImage.Attributes["width"].Value : "0"),
                        int.Parse(progressBarBackImage.Attributes != null && progressBarBackImage.Attributes["height"] != null && IsNumeric(progressBarBackImage.Attributes["height"].Value) ? progressBarBackImage.Attributes["height"].Value : "0")
                    );
                }

                var linkMenu = doc.SelectSingleNode("BrivoTra/LinkMenu");
                if (linkMenu != null)
                {
                    // Only margin, width and height come from the XML. Colours, opacity and the
                    // flag are fixed, so fontcolor or background attributes on LinkMenu are
                    // ignored.
                    StateService.LinkMenu = new ControlInfos(
                        UtilService.ConvertToThickness((linkMenu.Attributes != null && linkMenu.Attributes["margin"] != null ? linkMenu.Attributes["margin"].Value : "0,0,0,0")),
                        int.Parse(linkMenu.Attributes != null && linkMenu.Attributes["width"] != null && IsNumeric(linkMenu.Attributes["width"].Value) ? linkMenu.Attributes["width"].Value : "0"),
                        int.Parse(linkMenu.Attributes != null && linkMenu.Attributes["height"] != null && IsNumeric(linkMenu.Attributes["height"].Value) ? linkMenu.Attributes["height"].Value : "0"),
                        "White",
                        "Transparent",
                        0,
                        true
                    );
                }
                else
                {
                    // Unlike the image blocks, LinkMenu is always reassigned; here it gets a zero
                    // margin and zero size.
                    StateService.LinkMenu = new ControlInfos(new Thickness(0, 0, 0, 0), 0, 0, "White", "Transparent", 0, true);
                }

                var progressBarFillImage = doc.SelectSingleNode("BrivoTra/ProgressBarFill");
                // ProgressBarFill follows the same image pattern and is left unchanged when
                // absent.
                if (progressBarFillImage != null)
                {
                    StateService.ProgressBarFillImage = new ImageFile(
                        progressBarFillImage.InnerText,
                        UtilService.ConvertToThickness((progressBarFillImage.Attributes != null && progressBarFillImage.Attributes["margin"] != null ? progressBarFillImage.Attributes["margin"].Value : "0,0,0,0")),
                        int.Parse(progressBarFillImage.Attributes != null && progressBarFillImage.Attributes["width"] != null && IsNumeric(progressBarFillImage.Attributes["width"].Value) ? progressBarFillImage.Attributes["width"].Value : "0"),
                        int.Parse(progressBarFillImage.Attributes != null && progressBarFillImage.Attributes["height"] != null && IsNumeric(progressBarFillImage.Attributes["height"].Value) ? progressBarFillImage.Attributes["height"].Value : "0")
                    );
                }

                // Required. It is parsed with en-US rules so "1.5" means one and a half, even on a
                // machine whose culture uses a comma as the decimal separator.
                StateService.ProgressBarWidthPerPercent = Double.Parse(
                    doc.SelectNodes("BrivoTra/ProgressBarWidthPerPercent")[0].InnerText,
                    CultureInfo.CreateSpecificCulture("en-US")
                );

                var pauseBackgroundImage = doc.SelectSingleNode("BrivoTra/PausePromptBackgroundImage");
                // Same image pattern; an absent element leaves PausePromptBackgroundImage
                // unchanged.
                if (pauseBackgroundImage != null)
                {
                    StateService.PausePromptBackgroundImage = new ImageFile(
                        pauseBackgroundImage.InnerText,
                        UtilService.ConvertToThickness((pauseBackgroundImage.Attributes != null && pauseBackgroundImage.Attributes["margin"] != null ? pauseBackgroundImage.Attributes["margin"].Value : "0,0,0,0")),
                        int.Parse(pauseBackgroundImage.Attributes != null && pauseBackgroundImage.Attributes["width"] != null && IsNumeric(pauseBackgroundImage.Attributes["width"].Value) ? pauseBackgroundImage.Attributes["width"].Value : "0"),
                        int.Parse(pauseBackgroundImage.Attributes != null && pauseBackgroundImage.Attributes["height"] != null && IsNumeric(pauseBackgroundImage.Attributes["height"].Value) ? pauseBackgroundImage.Attributes["height"].Value : "0")
                    );
                }

                var pathSelectorInfo = doc.SelectSingleNode("BrivoTra/PathSelectorInfo");
                // The fallbacks are margin "400,140,0,0", width 340, height 100, the default font
                // colour, a Transparent background, opacity 1 and showWhereText true. bool.Parse
                // accepts only true or false, in any letter case, and throws on anything else.
                if (pathSelectorInfo != null)
                {
                    // The opacity attributes are parsed with the invariant culture, so "0.5" reads
                    // the same everywhere. showWhereText reads Attributes without a null check.
                    StateService.PathSelectorInfo = new ControlInfos(
                        UtilService.ConvertToThickness(pathSelectorInfo.Attributes != null && pathSelectorInfo.Attributes["margin"] != null ? pathSelectorInfo.Attributes["margin"].Value : defaultTopMargin + "," + defaultSecondTopMargin + ",0,0"),
                        int.Parse(pathSelectorInfo.Attributes != null && pathSelectorInfo.Attributes["width"] != null && IsNumeric(pathSelectorInfo.Attributes["width"].Value) ? pathSelectorInfo.Attributes["width"].Value : defaultWidth.ToString()),
                        int.Parse(pathSelectorInfo.Attributes != null && pathSelectorInfo.Attributes["height"] != null && IsNumeric(pathSelectorInfo.Attributes["height"].Value) ? pathSelectorInfo.Attributes["height"].Value : "100"),
                        pathSelectorInfo.Attributes != null && pathSelectorInfo.Attributes["fontcolor"] != null ? pathSelectorInfo.Attributes["fontcolor"].Value : defaultFontColor,
                        pathSelectorInfo.Attributes != null && pathSelectorInfo.Attributes["background"] != null ? pathSelectorInfo.Attributes["background"].Value : defaultBackColor,
                        float.Parse(pathSelectorInfo.Attributes != null && pathSelectorInfo.Attributes["opacity"] != null ? pathSelectorInfo.Attributes["opacity"].Value : defaultOpacity.ToString(), CultureInfo.InvariantCulture),
                        bool.Parse(pathSelectorInfo.Attributes["showWhereText"] != null ? pathSelectorInfo.Attributes["showWhereText"].Value : "true")
                    );
                }
                else
                {
                    // The constructor gets White, Transparent and 0, and the three assignments
                    // then overwrite them. The effective opacity is therefore 1, and the font
                    // colour follows DefaultDesign. Both branches leave PathSelectorInfo set,
                    // which the next blocks rely on.
                    StateService.PathSelectorInfo = new ControlInfos(new Thickness(defaultTopMargin, defaultSecondTopMargin, 0, 0), defaultWidth, 100, "White", "Transparent", 0, true);
                    StateService.PathSelectorInfo.BackColor = defaultBackColor;
                    StateService.PathSelectorInfo.BackOpacity = defaultOpacity;
                    StateService.PathSelectorInfo.FontColor = defaultFontColor;
                }

                var systemInformation = doc.SelectSingleNode("BrivoTra/SystemInformation");
                // The fallback size is 220 by 75, and showWhereText defaults to false here, unlike
                // the path selector's true.
                if (systemInformation != null)
                {
                    // The default top sits 20 above the bottom of the path selector. With the
                    // default top 140 and height 100 it is 140 + 100 - 20 = 220, giving margin
                    // "400,220,0,0". An explicit margin attribute makes this value unused.
                    int sIMTop = (int)StateService.PathSelectorInfo.Margin.Top + (StateService.PathSelectorInfo.Height) - 20;
                    StateService.SystemInformation = new ControlInfos(
                        UtilService.ConvertToThickness(systemInformation.Attributes != null && systemInformation.Attributes["margin"] != null ? systemInformation.Attributes["margin"].Value : defaultTopMargin + "," + (sIMTop) + ",0,0"),
                        int.Parse(systemInformation.Attributes != null && systemInformation.Attributes["width"] != null && IsNumeric(systemInformation.Attributes["width"].Value) ? systemInformation.Attributes["width"].Value : "220"),
                        int.Parse(systemInformation.Attributes != null && systemInformation.Attributes["height"] != null && IsNumeric(systemInformation.Attributes["height"].Value) ? systemInformation.Attributes["height"].Value : "75"),
                        systemInformation.Attributes != null && systemInformation.Attributes["fontcolor"] != null ? systemInformation.Attributes["fontcolor"].Value : defaultFontColor,
                        systemInformation.Attributes != null && systemInformation.Attributes["background"] != null ? systemInformation.Attributes["background"].Value : defaultBackColor,
                        float.Parse(systemInformation.Attributes != null && systemInformation.Attributes["opacity"] != null ? systemInformation.Attributes["opacity"].Value : defaultOpacity.ToString(), CultureInfo.InvariantCulture),
                        bool.Parse(systemInformation.Attributes["showWhereText"] != null ? systemInformation.Attributes["showWhereText"].Value : "false")
                    );
                }
                else
                {
                    // Same derivation as above. This branch passes true as the last argument,
                    // while the attribute branch falls back to false.
                    var sIMTop = (int)StateService.PathSelectorInfo.Margin.Top + (StateService.PathSelectorInfo.Height) - 20;
                    StateService.SystemInformation = new ControlInfos(new Thickness(defaultTopMargin, sIMTop, 0, 0), 220, 75, "White", "Transparent", 0, true);
                    StateService.SystemInformation.BackColor = defaultBackColor;
                    StateService.SystemInformation.BackOpacity = defaultOpacity;
                    StateService.SystemInformation.FontColor = defaultFontColor;
                }

                var imageSlider = doc.SelectSingleNode("BrivoTra/ImageSliderInfo");
                // The fallback margin is 30 left of and 20 above the path selector defaults,
                // "370,120,0,0", with size 381 by 213. The last argument is always true.
                if (imageSlider != null)
                {
                    StateService.ImageSliderInfo = new ControlInfos(
                        UtilService.ConvertToThickness(imageSlider.Attributes != null && imageSlider.Attributes["margin"] != null ? imageSlider.Attributes["margin"].Value : (defaultTopMargin - 30) + "," + (defaultSecondTopMargin - 20) + ",0,0"),
                        int.Parse(imageSlider.Attributes != null && imageSlider.Attributes["width"] != null && IsNumeric(imageSlider.Attributes["width"].Value) ? imageSlider.Attributes["width"].Value : "381"),
                        int.Parse(imageSlider.Attributes != null && imageSlider.Attributes["height"] != null && IsNumeric(imageSlider.Attributes["height"].Value) ? imageSlider.Attributes["height"].Value : "213"),
                        imageSlider.Attributes != null && imageSlider.Attributes["fontcolor"] != null ? imageSlider.Attributes["fontcolor"].Value : defaultFontColor,
                        imageSlider.Attributes != null && imageSlider.Attributes["background"] != null ? imageSlider.Attributes["background"].Value : defaultBackColor,
                        float.Parse(imageSlider.Attributes != null && imageSlider.Attributes["opacity"] != null ? imageSlider.Attributes["opacity"].Value : defaultOpacity.ToString(), CultureInfo.InvariantCulture),
                        true
                    );
                }
                else
                {
                    // Same overwrite of back colour, opacity and font colour as for the path
                    // selector.
                    StateService.ImageSliderInfo = new ControlInfos(new Thickness(defaultTopMargin - 30, defaultSecondTopMargin - 20, 0, 0), 381, 213, "White", "Transparent", 0, true);
                    StateService.ImageSliderInfo.BackColor = defaultBackColor;
                    StateService.ImageSliderInfo.BackOpacity = defaultOpacity;
                    StateService.ImageSliderInfo.FontColor = defaultFontColor;
                }

                var gameSetup = doc.SelectSingleNode("BrivoTra/GameSetup");
                if (gameSetup != null)
                {
                    // The default top stacks below both earlier blocks with a gap of 10; with all
                    // defaults it is 140 + 100 + 75 + 10 = 325. It reads the SystemInformation
                    // height set just above, so these blocks must keep their order.
                    int gsMTop = (int)StateService.PathSelectorInfo.Margin.Top + (StateService.PathSelectorInfo.Height) +
                                 (StateService.SystemInformation.Height) + 10;
                    StateService.GameSetupGridInfo = new ControlInfos(
                        UtilService.ConvertToThickness(gameSetup.Attributes != null && gameSetup.Attributes["margin"] != null ? gameSetup.Attributes["margin"].Value : defaultTopMargin + "," + (gsMTop) + ",0,0"),
                        int.Parse(gameSetup.Attributes != null && gameSetup.Attributes["width"] != null && IsNumeric(gameSetup.Attributes["width"].Value) ? gameSetup.Attributes["width"].Value : defaultWidth.ToString()),
                        int.Parse(gameSetup.Attributes != null && gameSetup.Attributes["height"] != null && IsNumeric(gameSetup.Attributes["height"].Value) ? gameSetup.Attributes["height"].Value : "100"),
                        gameSetup.Attributes != null && gameSetup.Attributes["fontcolor"] != null ? gameSetup.Attributes["fontcolor"].Value : defaultFontColor,
                        gameSetup.Attributes != null && gameSetup.Attributes["background"] != null ? gameSetup.Attributes["background"].Value : defaultBackColor,
                        float.Parse(gameSetup.Attributes != null && gameSetup.Attributes["opacity"] != null ? gameSetup.Attributes["opacity"].Value : defaultOpacity.ToString(), CultureInfo.InvariantCulture),
                        true
                    );
                }
                else
                {
                    var gsMTop = (int)StateService.PathSelectorInfo.Margin.Top + (StateService.PathSelectorInfo.Height) + (StateService.SystemInformation.Height) + 10;
                    // Width here is the literal 340, the same number as defaultWidth used by the
                    // attribute branch.
                    StateService.GameSetupGridInfo = new ControlInfos(new Thickness(defaultTopMargin, gsMTop, 0, 0), 340, 100, "White", "Transparent", 0, true);
                    StateService.GameSetupGridInfo.BackColor = defaultBackColor;
                    StateService.GameSetupGridInfo.BackOpacity = defaultOpacity;
                    StateService.GameSetupGridInfo.FontColor = defaultFontColor;
                }

                var brandingAndVersion = doc.SelectSingleNode("BrivoTra/BrangindAndVersion");
                // The element name is matched exactly as spelled, BrangindAndVersion. The
                // fallbacks are a zero margin and zero size.
                if (brandingAndVersion != null)
                {
                    StateService.BrangindAndVersionInfo = new ControlInfos(
                        UtilService.ConvertToThickness(brandingAndVersion.Attributes != null && brandingAndVersion.Attributes["margin"] != null ? brandingAndVersion.Attributes["margin"].Value : "0,0,0,0"),
                        int.Parse(brandingAndVersion.Attributes != null && brandingAndVersion.Attributes["width"] != null && IsNumeric(brandingAndVersion.Attributes["width"].Value) ? brandingAndVersion.Attributes["width"].Value : "0"),
                        int.Parse(brandingAndVersion.Attributes != null && brandingAndVersion.Attributes["height"] != null && IsNumeric(brandingAndVersion.Attributes["height"].Value) ? brandingAndVersion.Attributes["height"].Value : "0"),
                        brandingAndVersion.Attributes != null && brandingAndVersion.Attributes["fontcolor"] != null ? brandingAndVersion.Attributes["fontcolor"].Value : defaultFontColor,
                        brandingAndVersion.Attributes != null && brandingAndVersion.Attributes["background"] != null ? brandingAndVersion.Attributes["background"].Value : defaultBackColor,
                        float.Parse(brandingAndVersion.Attributes != null && brandingAndVersion.Attributes["opacity"] != null ? brandingAndVersion.Attributes["opacity"].Value : defaultOpacity.ToString(), CultureInfo.InvariantCulture),
                        true
                    );
                }
                else
                {
                    // Same overwrite of back colour, opacity and font colour after the zero-size
                    // construction.
                    StateService.BrangindAndVersionInfo = new ControlInfos(new Thickness(0, 0, 0, 0), 0, 0, "White", "Transparent", 0, true);
                    StateService.BrangindAndVersionInfo.BackColor = defaultBackColor;
                    StateService.BrangindAndVersionInfo.BackOpacity = defaultOpacity;
                    StateService.BrangindAndVersionInfo.FontColor = defaultFontColor;
                }

                var aButtonInfo = doc.SelectSingleNode("BrivoTra/AbortButtonInfo");
                // The button and pause-prompt blocks from here on have no else branch, so an
                // absent element leaves the matching StateService value as it was. Their colours,
                // opacity and flag are fixed, as with LinkMenu.
                if (aButtonInfo != null)
                {
                    StateService.AbortButtonInfo = new ControlInfos(
                        UtilService.ConvertToThickness(aButtonInfo.Attributes != null && aButtonInfo.Attributes["margin"] != null ? aButtonInfo.Attributes["margin"].Value : "0,0,0,0"),
                        int.Parse(aButtonInfo.Attributes != null && aButtonInfo.Attributes["width"] != null && IsNumeric(aButtonInfo.Attributes["width"].Value) ? aButtonInfo.Attributes["width"].Value : "0"),
                        int.Parse(aButtonInfo.Attributes != null && aButtonInfo.Attributes["height"] != null && IsNumeric(aButtonInfo.Attributes["height"].Value) ? aButtonInfo.Attributes["height"].Value : "0"),
                        "White",
                        "Transparent",
                        0,
                        true
                    );
                }

                var nButtonInfo = doc.SelectSingleNode("BrivoTra/NextButtonInfo");
                // NextButtonInfo follows the abort button pattern and is kept unchanged when
                // absent.
                if (nButtonInfo != null)
                {
                    StateService.NextButtonInfo = new ControlInfos(
                        UtilService.ConvertToThickness(nButtonInfo.Attributes != null && nButtonInfo.Attributes["margin"] != null ? nButtonInfo.Attributes["margin"].Value : "0,0,0,0"),
                        int.Parse(nButtonInfo.Attributes != null && nButtonInfo.Attributes["width"] != null && IsNumeric(nButtonInfo.Attributes["width"].Value) ? nButtonInfo.Attributes["width"].Value : "0"),
                        int.Parse(nButtonInfo.Attributes != null && nButtonInfo.Attributes["height"] != null && IsNumeric(nButtonInfo.Attributes["height"].Value) ? nButtonInfo.Attributes["height"].Value : "0"),
                        "White",
                        "Transparent",
                        0,
                        true
                    );
                }

                var progressGridInfo = doc.SelectSingleNode("BrivoTra/ProgressGridInfo");
                // Unlike the buttons, this block reads colours and opacity, and its absence still
                // resets ProgressGridInfo.
                if (progressGridInfo != null)
                {
                    StateService.ProgressGridInfo = new ControlInfos(
                        UtilService.ConvertToThickness(progressGridInfo.Attributes != null && progressGridInfo.Attributes["margin"] != null ? progressGridInfo.Attributes["margin"].Value : "0,0,0,0"),
                        int.Parse(progressGridInfo.Attributes != null && progressGridInfo.Attributes["width"] != null && IsNumeric(progressGridInfo.Attributes["width"].Value) ? progressGridInfo.Attributes["width"].Value : "0"),
                        int.Parse(progressGridInfo.Attributes != null && progressGridInfo.Attributes["height"] != null && IsNumeric(progressGridInfo.Attributes["height"].Value) ? progressGridInfo.Attributes["height"].Value : "0"),
                        progressGridInfo.Attributes != null && progressGridInfo.Attributes["fontcolor"] != null ? progressGridInfo.Attributes["fontcolor"].Value : defaultFontColor,
                        progressGridInfo.Attributes != null && progressGridInfo.Attributes["background"] != null ? progressGridInfo.Attributes["background"].Value : defaultBackColor,
                        float.Parse(progressGridInfo.Attributes != null && progressGridInfo.Attributes["opacity"] != null ? progressGridInfo.Attributes["opacity"].Value : defaultOpacity.ToString(), CultureInfo.InvariantCulture),
                        true
                    );
                }
                else
                {
                    // The fallback size is 516 by 70 at a zero margin.
                    StateService.ProgressGridInfo = new ControlInfos(new Thickness(0, 0, 0, 0), 516, 70, "White", "Transparent", 0, true);
                    StateService.ProgressGridInfo.BackColor = defaultBackColor;
                    StateService.ProgressGridInfo.BackOpacity = defaultOpacity;
                    StateService.ProgressGridInfo.FontColor = defaultFontColor;
                }

                //pause info

                var pButtonInfo = doc.SelectSingleNode("BrivoTra/PauseButtonInfo");


                // PauseButtonInfo keeps its previous value when the element is absent.
                if (pButtonInfo != null)
                {
                    StateService.PauseButtonInfo = new ControlInfos(
                        UtilService.ConvertToThickness(pButtonInfo.Attributes != null && pButtonInfo.Attributes["margin"] != null ? pButtonInfo.Attributes["margin"].Value : "0,0,0,0"),
                        int.Parse(pButtonInfo.Attributes != null && pButtonInfo.Attributes["width"] != null && IsNumeric(pButtonInfo.Attributes["width"].Value) ? pButtonInfo.Attributes["width"].Value : "0"),
                        int.Parse(pButtonInfo.Attributes != null && pButtonInfo.Attributes["height"] != null && IsNumeric(pButtonInfo.Attributes["height"].Value) ? pButtonInfo.Attributes["height"].Value : "0"),
                        "White",
                        "Transparent",
                        0,
                        true
                    );
                }

                var rButtonInfo = doc.SelectSingleNode("BrivoTra/ResumeButtonInfo");


                // ResumeButtonInfo keeps its previous value when the element is absent.
                if (rButtonInfo != null)
                {
                    StateService.ResumeButtonInfo = new ControlInfos(
                        UtilService.ConvertToThickness(rButtonInfo.Attributes != null && rButtonInfo.Attributes["margin"] != null ? rButtonInfo.Attributes["margin"].Value : "0,0,0,0"),
                        int.Parse(rButtonInfo.Attributes != null && rButtonInfo.Attributes["width"] != null && IsNumeric(rButtonInfo.Attributes["width"].Value) ? rButtonInfo.Attributes["width"].Value : "0"),
                        int.Parse(rButtonInfo.Attributes != null && rButtonInfo.Attributes["height"] != null && IsNumeric(rButtonInfo.Attributes["height"].Value) ? rButtonInfo.Attributes["height"].Value : "0"),
                        "White",
                        "Transparent",
                        0,
                        true
                    );
                }

                var ppGridInfo = doc.SelectSingleNode("BrivoTra/PausePromptGridInfo");


                // PausePromptGridInfo keeps its previous value when the element is absent.
                if (ppGridInfo != null)
                {
                    StateService.PausePromptGridInfo = new ControlInfos(
                        UtilService.ConvertToThickness(ppGridInfo.Attributes != null && ppGridInfo.Attributes["margin"] != null ? ppGridInfo.Attributes["margin"].Value : "0,0,0,0"),
                        int.Parse(ppGridInfo.Attributes != null && ppGridInfo.Attributes["width"] != null && IsNumeric(ppGridInfo.Attributes["width"].Value) ? ppGridInfo.Attributes["width"].Value : "0"),
                        int.Parse(ppGridInfo.Attributes != null && ppGridInfo.Attributes["height"] != null && IsNumeric(ppGridInfo.Attributes["height"].Value) ? ppGridInfo.Attributes["height"].Value : "0"),
                        "White",
                        "Transparent",
                        0,
                        true
                    );
                }

                XmlNodeList sliderInfo = doc.SelectNodes("BrivoTra/ProgressSlider/Slide");


                foreach (XmlNode slide in sliderInfo)
                {
                    // XO_SliderSlide reads its fields from the node. Its Link and URL then get
                    // token substitution, and slides are registered in document order.
                    var sliderAddition = new XO_SliderSlide(slide);
                    sliderAddition.Link = ReplaceCustomValues(sliderAddition.Link);
                    sliderAddition.URL = ReplaceCustomValues(sliderAddition.URL);
                    ResourceService.AddSlide(sliderAddition);
                }

                XmlNodeList Strings = doc.SelectNodes("BrivoTra/Strings/String");


                foreach (XmlNode str in Strings)
                {
                    // The key attribute is required on every String; a missing one throws and
                    // fails Init, leaving earlier strings registered.
                    ResourceService.AddString(str.Attributes["key"].Value, str.InnerText);
                }

                XmlNodeList Buttons = doc.SelectNodes("BrivoTra/ButtonImages/ButtonImage");


                foreach (XmlNode but in Buttons)
                {
                    var iUrl = but.InnerText;
                    // A ButtonImage without a key is stored under "Key Not Set", so several
                    // keyless images share that key. Width and height are not checked with
                    // IsNumeric here, so non-integer text throws.
                    var iType = but.Attributes["key"] != null ? but.Attributes["key"].Value : "Key Not Set";
                    var iImage = new ImageFile(
                        but.InnerText,
                        UtilService.ConvertToThickness((but.Attributes["margin"] != null ? but.Attributes["margin"].Value : "0,0,0,0")),
                        int.Parse((but.Attributes != null && but.Attributes["width"] != null ? but.Attributes["width"].Value : "0")),
                        int.Parse(but.Attributes != null && but.Attributes["height"] != null ? but.Attributes["height"].Value : "0")
                    );
                    ResourceService.AddButton(iType, iImage);
                }

                XmlNodeList Links = doc.SelectNodes("BrivoTra/Links/Link");


                foreach (XmlNode lk in Links)
                {
                    // XO_Link reads its own fields from each Link node, and links are added in
                    // document order.
                    ResourceService.AddLink(new XO_Link(lk));
                }

                // The App* block is read only when InstallAfterExtract is true, whether that value
                // was set from the ClientContainer attribute above or held from before.
                if (StateService.ClientContainer.InstallAfterExtract)
                {
                    // Each missing element becomes the empty string, except the uninstall shortcut
                    // name, which keeps its current value.
                    StateService.AppName = doc.SelectNodes("BrivoTra/AppName").Count > 0 ? doc.SelectNodes("BrivoTra/AppName")[0].InnerText : "";
                    StateService.AppVersion = doc.SelectNodes("BrivoTra/AppVersion").Count > 0 ? doc.SelectNodes("BrivoTra/AppVersion")[0].InnerText : "";
                    StateService.AppUrl = doc.SelectNodes("BrivoTra/AppUrl").Count > 0 ? doc.SelectNodes("BrivoTra/AppUrl")[0].InnerText : "";
                    StateService.HelpUrl = doc.SelectNodes("BrivoTra/HelpUrl").Count > 0 ? doc.SelectNodes("BrivoTra/HelpUrl")[0].InnerText : "";
                    StateService.AppPublisher = doc.SelectNodes("BrivoTra/AppPublisher").Count > 0 ? doc.SelectNodes("BrivoTra/AppPublisher")[0].InnerText : "";
                    StateService.AppDisplayIcon = doc.SelectNodes("BrivoTra/AppDisplayIcon").Count > 0 ? doc.SelectNodes("BrivoTra/AppDisplayIcon")[0].InnerText : "";
                    StateService.AppPublisherUrl = doc.SelectNodes("BrivoTra/AppPublisherUrl").Count > 0 ? doc.SelectNodes("BrivoTra/AppPublisherUrl")[0].InnerText : "";
                    StateService.AppCopyright = doc.SelectNodes("BrivoTra/AppCopyright").Count > 0 ? doc.SelectNodes("BrivoTra/AppCopyright")[0].InnerText : "";
                    StateService.AppStartmenuGroup = doc.SelectNodes("BrivoTra/AppStartmenuGroup").Count > 0 ? doc.SelectNodes("BrivoTra/AppStartmenuGroup")[0].InnerText : "";
                    StateService.CreateUninstallShortcutName = doc.SelectNodes("BrivoTra/AppUninstallLinkName").Count > 0 ? doc.SelectNodes("BrivoTra/AppUninstallLinkName")[0].InnerText : StateService.CreateUninstallShortcutName;
                    if (doc.SelectNodes("BrivoTra/GameProcessName").Count > 0)
                    {
                        // Only the first GameProcessName is added, once however often Init runs.
                        if (!StateService.ProcessNames.Contains(doc.SelectNodes("BrivoTra/GameProcessName")[0].InnerText))
                            StateService.ProcessNames.Add(doc.SelectNodes("BrivoTra/GameProcessName")[0].InnerText);
                    }
                }

                // Reached only when every required element was present and every parse succeeded.
                return true;
            }
            catch (Exception e)
            {
                // Any failure is reported under "parseConfig" with level "critical": LoadXml, a
                // missing required element or a bad number. Nothing written to StateService or
                // ResourceService before the failure is undone.
                TrackingService.Exception(e, "parseConfig", "critical", "");
                return false;
            }
        }

        /// <summary>
        /// Every {custom:key} token of a tracking custom value is replaced by its value. SrcText
        /// must be non-null.
        /// </summary>
        public static string ReplaceCustomValues(string SrcText)
        {
            // Custom values are applied first, in the collection's enumeration order, and the
            // fixed tokens after them. For example, with custom value src = web and GameName G,
            // "x_{custom:src}_{gamename}" becomes "x_web_G".
            string Result = SrcText;
            foreach (KeyValuePair<string, string> kvPair in StateService.TrackingCustomValues)
            {
                // Replacement is ordinal and case-sensitive, so "{Custom:src}" stays literal.
                // Because the fixed tokens come afterwards, a custom value that itself contains
                // {gamename} or {duid} is expanded too.
                Result = Result.Replace("{custom:" + kvPair.Key + "}", kvPair.Value);
            }

            // GetUUID and GenerateHWID are called on every invocation, whether or not the text
            // contains their tokens.
            Result = Result.Replace("{hwuuid}", UtilService.GetUUID());
            Result = Result.Replace("{hwid}", UtilService.GenerateHWID());
            Result = Result.Replace("{duid}", StateService.RandDUID);
            // GameName comes from the most recent Init that reached it, which is why Init sets it
            // before its first call here.
            Result = Result.Replace("{gamename}", StateService.GameName);

            return Result;
        }

        /// <summary>
        /// Returns false for null and DateTime, and true for boxed Int16, Int32, Int64, Decimal,
        /// Single, Double and Boolean without parsing. Anything else is turned into text and tried
        /// with Double.Parse under the current culture.
        /// </summary>
        public static bool IsNumeric(Object Expression)
        {
            if (Expression == null || Expression is DateTime)
                return false;

            if (Expression is Int16 || Expression is Int32 || Expression is Int64 || Expression is Decimal || Expression is Single || Expression is Double || Expression is Boolean)
                return true;

            try
            {
                // Double.Parse accepts a sign, decimals, an exponent and surrounding white space.
                // Under an en-US culture, " 7 ", "12.5" and "1e3" count as numeric, while "" and
                // "7px" do not. A parse failure throws and lands in the empty catch, giving false.
                if (Expression is string)
                    Double.Parse(Expression as string);
                else
                    Double.Parse(Expression.ToString());

                return true;
            }
            catch
            { }

            return false;
        }

        #region Equality

        /// <summary>
        /// Double machine epsilon, the gap between 1.0 and the next larger double.
        /// </summary>
        public static readonly double Epsilon = 2.2204460492503131E-16;

        /// <summary>
        /// True only when all four sides pass the double overload; a NaN on any side makes the
        /// result false.
        /// </summary>
        public static bool AreClose(Thickness value1, Thickness value2)
        {
            //in BCL double.Equals is implemented as ((value1 == value2) (double.IsNaN(value1) && double.IsNaN(value2))) we don't care about this. 
            //Stating that NaN == NaN is still false
            return AreClose(value1.Left, value2.Left) &&
                    AreClose(value1.Top, value2.Top) &&
                    AreClose(value1.Right, value2.Right) &&
                   AreClose(value1.Bottom, value2.Bottom);
        }

        /// <summary>
        /// AreClose - Returns whether or not two doubles are "close".  That is, whether or
        /// not they are within a small absolute tolerance or within epsilon of each other.
        /// The epsilon is proportional to the numbers themselves.
        /// NB: NO CODE CALLING THIS FUNCTION SHOULD DEPEND ON ACCURATE RESULTS - this should be
        /// used for optimizations *only*.
        /// </summary>
        /// <param name="value1"> The first double to compare. </param>
        /// <param name="value2"> The second double to compare. </param>
        /// <returns> bool - the result of the AreClose comparision. </returns>
        public static bool AreClose(double value1, double value2)
        {
            // values within a small absolute tolerance count as close
            if (Math.Abs(value1 - value2) < 5e-05)
                return true;
            // This computes (|value1-value2| / (|value1| + |value2| + 10.0)) < DBL_EPSILON
            double eps = (Math.Abs(value1) + Math.Abs(value2) + 10.0) * Epsilon;
            // eps scales with the magnitudes. Comparing 1000 with 1000.0001, the difference 0.0001
            // exceeds the 5e-05 tolerance, and eps is (1000 + 1000.0001 + 10) times epsilon, about
            // 4.5e-13, so the result is false. For 0.00001 and 0.00004 the difference 0.00003 is
            // below 5e-05, so the first check returns true. NaN fails every comparison and gives
            // false.
            double delta = value1 - value2;
            return (-eps < delta) && (eps > delta);
        }
        #endregion
    }
}
