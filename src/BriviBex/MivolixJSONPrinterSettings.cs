/*
 * Holds printer settings where every property setter stores the value and also switches a matching
 * Available flag to true, so callers can tell fields that were assigned from ones still at their
 * default. Reading a property never touches its flag, and nothing here resets a flag except
 * assigning it directly. A new instance starts with all values at 0, false or null and all flags
 * false.
 */
namespace BriviBex
{
    public class MivolixJSONPrinterSettings
    {
        /// <summary>
        /// Backing fields keep the values apart from the auto-property flags below. Assigning a
        /// field directly inside the class would skip setting its flag.
        /// </summary>
        private int printSpeed;
        private int printDensity;
        private bool printDensitySwitch;
        private int multitonePrintDensity;
        private bool automaticPaperCut;
        private bool automaticLineFeed;
        private bool extraUpperSpaceReduction;
        private bool extraLowerSpaceReduction;
        private int lineSpaceReductionRate;
        private int lineFeedReductionRate;
        private int barcodeReductionRate;
        private bool buzzer;
        private string mediaSensor;

        /// <summary>
        /// Example: PrintSpeed = 0 leaves PrintSpeed at 0, the same as a fresh instance, but sets
        /// PrintSpeedAvailable to true. That flag is the only way to tell an explicit zero from an
        /// unset one. No range is checked.
        /// </summary>
        public int PrintSpeed { get => printSpeed; set {
                this.printSpeed = value;
                this.PrintSpeedAvailable = true;
            }
        }
        public int PrintDensity { get => printDensity; set {
                this.printDensity = value;
                this.PrintDensityAvailable = true;
            }
        }
        public bool PrintDensitySwitch { get => printDensitySwitch; set {
                this.printDensitySwitch = value;
                this.PrintDensitySwitchAvailable = true;
            }
        }
        public int MultitonePrintDensity { get => multitonePrintDensity; set {
                this.multitonePrintDensity = value;
                this.MultitonePrintDensityAvailable = true;
            }
        }
        public bool AutomaticPaperCut { get => automaticPaperCut; set {
            this.automaticPaperCut = value;
                this.AutomaticPaperCutAvailable = true;
            }
        }
        public bool AutomaticLineFeed { get => automaticLineFeed; set {
            this.automaticLineFeed = value;
                this.AutomaticLineFeedAvailable = true;
            }
        }
        public bool ExtraUpperSpaceReduction { get => extraUpperSpaceReduction; set {
            this.extraUpperSpaceReduction = value;
                this.ExtraUpperSpaceReductionAvailable = true;
            }
        }
        public bool ExtraLowerSpaceReduction { get => extraLowerSpaceReduction; set {
            this.extraLowerSpaceReduction = value;
                this.ExtraLowerSpaceReductionAvailable = true;
            }
        }
        public int LineSpaceReductionRate { get => lineSpaceReductionRate; set {
                this.lineSpaceReductionRate = value;
                this.LineSpaceReductionRateAvailable = true;
            }
        }
        public int LineFeedReductionRate { get => lineFeedReductionRate; set {
                this.lineFeedReductionRate = value;
                this.LineFeedReductionRateAvailable = true;
            }
        }
        public int BarcodeReductionRate { get => barcodeReductionRate; set {
                this.barcodeReductionRate = value;
                this.BarcodeReductionRateAvailable = true;
            }
        }
        public bool Buzzer { get => buzzer; set {
            this.buzzer = value;
                this.BuzzerAvailable = true;
            }
        }
        /// <summary>
        /// Assigning null still marks MediaSensorAvailable true, so a flag of true does not promise
        /// a non-null string.
        /// </summary>
        public string MediaSensor { get => mediaSensor; set {
                this.mediaSensor = value;
                this.MediaSensorAvailable = true;
            }
        }

        /// <summary>
        /// Flags can be set publicly on their own. Setting one to false keeps the stored value, and
        /// setting one to true without using the property leaves the value at its default.
        /// </summary>
        public bool PrintSpeedAvailable { get; set; }
        public bool PrintDensityAvailable { get; set; }
        public bool PrintDensitySwitchAvailable { get; set; }
        public bool MultitonePrintDensityAvailable { get; set; }
        public bool AutomaticPaperCutAvailable { get; set; }
        public bool AutomaticLineFeedAvailable { get; set; }
        public bool ExtraUpperSpaceReductionAvailable { get; set; }
        public bool ExtraLowerSpaceReductionAvailable { get; set; }
        public bool LineSpaceReductionRateAvailable { get; set; }
        public bool LineFeedReductionRateAvailable { get; set; }
        public bool BarcodeReductionRateAvailable { get; set; }
        public bool BuzzerAvailable { get; set; }
        public bool MediaSensorAvailable { get; set; }
    }
}
