/*
 * Configures a programmer driver for an MSPM0Cx device reached over SWD through an FPGA API, and
 * turns job settings into queued operations. The constructor sets descriptive data and flash
 * geometry. Init then builds one SwdMSPM0CParameters object and hands that same instance to the
 * data helper and to every region, power, ID-check and erase operation. So Init must run before
 * DoEmptySocketTest or ConstructOperationQueue, which rely on PowerUp, MSPM0CParameters and
 * PreRegionOperations[0]. ConstructOperationQueue maps a flow type plus enabled region indexes
 * onto PreRegion, Erase, BlankCheck, Write, Verify or RegionOperation entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ViperExceptions;
using AlgoFoundation;
using AlgoBase;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;
using AlgoPhy;
using AlgoMSPM0C;

namespace AlgoMSPM0C
{
    /// <summary>
    /// Driver for the MSPM0Cx devices.
    /// </summary>
    public class AlgoMSPM0C : AlgoSwd.AlgoSwd, IDriverOperationQueue
    {
        [Configurable("Enable Unlock of factory reset", ConfigurationAccess.Writable, "Enable Unlock of factory reset")]        
        public bool CheckUnlock{get; set;}        

        public override bool DoContinuityTest()
        {
            return false;
        }

        /// <summary>
        /// Returns true when the device does not answer with the expected debug port ID. It uses
        /// MSPM0CParameters and PowerUp, which are created in Init.
        /// </summary>
        public override bool DoEmptySocketTest()
        {
            bool returnVal = false;
            PowerUp.Run();
            // The MicroBlaze setup runs after power-up and before the first SWD read, so ReadDpID
            // has a configured engine to talk through.
            this.AlgoMSPM0CData.SetUpMicroBlaze();
            uint swdId = AlgoMSPM0CData.ReadDpID();
            FpgaDesign.Logger.Info("SWD ID from device {0:X8}", swdId);
            // The compare uses DP_ID from the parameters object set in Init, not this class's own
            // DP_ID property. Any read value other than 0x6BA02477 yields true.
            if (swdId != MSPM0CParameters.DP_ID)
            {
                returnVal = true;
            }
            // The device is powered down on both the match and mismatch paths before the result is
            // returned.
            PowerDown.Run();
            return returnVal;
        }
        /// <summary>
        /// Holds only descriptive values and geometry. Hardware-facing objects are created later in
        /// Init, except the data helper.
        /// </summary>
        public AlgoMSPM0C()
            : base()
        {
            //
            // Descriptive fields
            //
            Name                = "MSPM0Cx support";
            DriverFeature       = "MSPM0Cx support";
            Keywords            = "MSPM0Cx Algo";
            Manufacturer = AlgoFoundation.ManufacturerList.TexasInstr;

            //
            // Compatibility
            //
            IoVoltageLevels     = VoltageLevels.Volt3_3;

            //
            // Version info
            //
            AlgoTypeVersion     = 1;
            Version             = 1;
            AlgoFlavor          = 0;

            //
            // For user selection
            //
            DeviceId            = 0xf97a;
            MemorySize          = "8 kByte";
            DeviceMenuName      = "MSPM0C1103DYY";
            PartNamesString     = "MSPM0C1103DYY";
            DevicePackage       = "SOT23-16";


            AdapterListString   = "230109";
            
            // 0x200 is 512 bytes. 512 × 16 pages = 8192 bytes, which matches MemorySize "8 kByte"
            // and Flash0's MaxSubRangeSize of "8192".
            PageSize            = 0x200;
            NumUserPages        = 16;

            //
            // Device proprieties
            //
            McuId                       = 0x410CC601;
            McuFlashSize                = 0x8;   // 8K
            CheckUnlock                 = false;
            // SECTOR_COUNT(Total sectors: flash0 + flash1):
            TotalSectorCount            = 0x8;
            // START_SECTOR_FLASH0
            StartSectorFlash0           = 0x0;
            // START_SECTOR_FLASH1
            StartSectorFlash1           = 0x8;

            // DriverId is derived from DeviceId, Version, AlgoTypeVersion and AlgoFlavor, so those
            // must be assigned above this line. Changing any of them changes the id.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            ChipId = new byte[1];

            // Spi V2 stuff
            PinResourceFilter = new[] { "EX5", "EX7", "EX8", "EX9&SKIP", "EX17&SKIP" };

            AlgoVersioning = new AlgoVersioning("MB_3_V03");
            // The data helper receives this driver before Init runs. Init later completes it with
            // the API and parameters.
            AlgoMSPM0CData = new AlgoMSPM0CData(this);

            // ConstructOperationQueue reads this enum as an integer to decide whether Erase and
            // BlankCheck are queued.
            JobBceProcessEnum =
                 JobBceProcessEraseBlankCheck.EraseBlankCheck;

            // Descriptions/Footnotes
            FootNotes = @"
 Important note:
    1.  if the datafile contain data for NONMAIN FLASH(0x41C00000 ~  0x41C001FF) in datafile,
        please aware that some setting would disable the access to device forever.
    2.  for special feature 'Enable Unlock of factory reset', it could reprogram the device which 
        has been protected by the NONMAIN setting or some special datafile.

             Default address map of data file(byte):
             0x00000000  ~ 0x00001FFF  MAIN FLASH
             0x41C00000 ~  0x41C001FF NONMAIN FLASH

             ";

        }

        public AlgoMSPM0CData AlgoMSPM0CData { get; set; }
        /// <summary>
        /// This object is created in Init and shared by reference with every operation, so values
        /// read from it at run time come from this one instance.
        /// </summary>
        public SwdMSPM0CParameters MSPM0CParameters { get; set; }

        public DeviceFamily FamilyType { get; set; }

        public uint DP_ID { get; set; }

        public uint TotalSectorCount { get; set; }


        public uint StartSectorFlash0 { get; set; }


        public uint StartSectorFlash1 { get; set; }

        public uint StartSectorFlash0IFR { get; set; }


        /// <summary>
        /// Gets or sets the Flash MemoryRegion.
        /// </summary>
        /// <value>The Flash MemoryRegion.</value>
        [MemoryRegion("ARM Cortex M0")]
        public MemoryRegionV4 Flash { get; set; }

        [MemoryRegion("ARM Cortex M0")]
        public MemoryRegionV4 Flash0 { get; set; }

        [MemoryRegion("ARM Cortex M0")]
        public MemoryRegionV4 Flash1 { get; set; }

        [MemoryRegion("ARM Cortex M0")]
        public MemoryRegionV4 Flash0IFR { get; set; }

        /// <summary>
        /// MCU_ID  
        /// </summary>
        /// <value>The MCU ID.</value>
        [Configurable("MCU ID", ConfigurationAccess.ReadOnly, "from Register 0x40015800 - Mask: 0x00000FFF" , ConfigurationPresentation.Hex)]
        public uint McuId { get; set; }

        /// <summary>
        /// Konfigurierbare Eigenschaft McuFlashSize.
        /// </summary>
        /// <value>Die  Flash Size.</value>
        [Configurable("Flash Size", ConfigurationAccess.ReadOnly, "from Register 0x1FFFF7CC - Mask: 0x0000FFFF", ConfigurationPresentation.Hex)]
        public uint McuFlashSize { get; set; }

        /// <summary>
        /// CollectDeviceInfo formats these three values into the reported unique ID.
        /// </summary>
        public uint UniqueOne { get; set; }
        public uint UniqueTwo { get; set; }
        public uint UniqueThree { get; set; }

        /// <summary>
        /// MSPM0CParameters is built before AlgoMSPM0CData.Init and before any operation, because
        /// each of them is handed this instance. Region objects are added to MemoryRegions in the
        /// order Flash0, then Flash1.
        /// </summary>
        public override void Init()
        {
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
  
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
            // get a reference to the api
            FpgaApiMb3V03 = FpgaApi as VhdlMB3_V03Api;

            // Parameters
            MSPM0CParameters = new SwdMSPM0CParameters
            {
                DutId = this.DutId,
                IoVoltage = this.IoVoltageLevels,
                ApSelectInitVal = 0x00000000u,
                ApCswInitValue =  0x23000000u,
                NvicBaseAddress = 0xE000E000u,
                DwtBaseAddress = 0xE0001000,
                FlashStartAddress = 0x00000000u,
                McuId = this.McuId,
                McuFlashSize = this.McuFlashSize,
                AlgoSwdDesignStm32F = new SwdDesignMSPM0C.AlgoSwdDesignMSPM0C(FpgaApiMb3V03),
                ProgDelay = 60,
                OptionBytesStartAddress = 0x02000000u,
                FamilyType = DeviceFamily.MSPM0Cxx,
                DP_ID =    0x6BA02477,
                TotalSectorCount = this.TotalSectorCount,
                StartSectorFlash0 = this.StartSectorFlash0,
                StartSectorFlash1 = this.StartSectorFlash1,
                StartSectorFlash0IFR = 0x0,

            };
            // initialize the generic ops
            AlgoMSPM0CData.Init(FpgaApiMb3V03, MSPM0CParameters);
            // configure region Flash
            var flashMemoryRegionParams0 = new Dictionary<string, string> { { MemoryRegionV4Features.MaxSubRangeSize, "8192" } };
            // Main flash: 16 pages of 512 bytes from FlashStartAddress 0, filled with 0xff. It is
            // the only region given a blank-check operation.
            Flash0 = new MemoryRegionV4("Flash0", NumUserPages, PageSize, 0,
                0xff, PageSize, false, MSPM0CParameters.FlashStartAddress, flashMemoryRegionParams0);
            MemoryRegions.Add(Flash0);
            // The blank check is handed PageSize. ConstructOperationQueue queues BlankCheck only
            // for region index 0, the region that carries this operation.
            Flash0.BlankCheckOperation.Add(new AlgoMSPM0CBlankCheck(FpgaApiMb3V03, MSPM0CParameters, PageSize));
            Flash0.Operations.Add(new AlgoMSPM0CWrite(FpgaApiMb3V03, MSPM0CParameters, PageSize));
            Flash0.Operations.Add(new AlgoMSPM0CRead(FpgaApiMb3V03, MSPM0CParameters, PageSize, MSPM0CParameters.FlashStartAddress));
            Flash0.Operations.Add(new AlgoMSPM0CVerify(FpgaApiMb3V03, MSPM0CParameters, PageSize));



            // configure region Flash1
            var flashMemoryRegionParams1 = new Dictionary<string, string> { { MemoryRegionV4Features.MaxSubRangeSize,  "512" } };
            // NONMAIN flash: one 0x200-byte page at 0x41C00000, so it covers 0x41C00000 to
            // 0x41C001FF. It has write, read and verify but no blank check.
            Flash1 = new MemoryRegionV4("Flash1", 0x1, 0x200, 0,
                0xff, 0x200, false, 0x41C00000, flashMemoryRegionParams1);
            MemoryRegions.Add(Flash1);
            Flash1.Operations.Add(new AlgoMSPM0CWrite(FpgaApiMb3V03, MSPM0CParameters, 0x200));
            Flash1.Operations.Add(new AlgoMSPM0CRead(FpgaApiMb3V03, MSPM0CParameters, 0x200, 0x41C00000));
            Flash1.Operations.Add(new AlgoMSPM0CVerify(FpgaApiMb3V03, MSPM0CParameters, 0x200));


            // power up/down and other run once ops
            PowerUp = new AlgoMSPM0CPowerUp(FpgaApiMb3V03, MSPM0CParameters);
            PowerDown = new AlgoMSPM0CPowerDown(FpgaApiMb3V03);

            // setup the disconnected destroyed check
            PreRegionOperations.Add(
                new AlgoMSPM0CIdCheck(FpgaApiMb3V03, MSPM0CParameters, AlgoMSPM0CData));
            
            // The erase gets the same data helper as the ID check, so both work through one
            // AlgoMSPM0CData instance.
            EraseOperation = new AlgoMSPM0CErase(FpgaApiMb3V03, MSPM0CParameters, AlgoMSPM0CData);
            

        }

        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Collect information about the Device Under Test.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            // The serialized result has the shape {"section":1,"props":{"uniqueId":...}}, where
            // the value comes from FormatUniqueId.
            var info = new
            {
                uniqueId = AlgoMSPM0CData.FormatUniqueId(UniqueOne, UniqueTwo, UniqueThree)
            };
            var objectInfo = new
            {
                section = 1,
                props = info
            };
            return JsonConvert.SerializeObject(objectInfo);
        }

        /// <summary>
        /// Builds a fresh queue on each call. A flow type other than BceBeforeRegions or
        /// WithinRegions returns an empty queue. Example: erase order 4, job order 0 and regions
        /// {0,1} give PreRegion, Erase, BlankCheck[0], Write[0], Verify[0], Write[1], Verify[1].
        /// </summary>
        public Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            var operationQueue = new Queue<DriverOperation>();

            // The job order comes from JobProcessEnum. The erase decision below comes from the
            // separate JobBceProcessEnum.
            int order = Convert.ToInt32(JobProcessEnum);
            if (type == ExecutionFlowType.BceBeforeRegions)
            {
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.PreRegion, PreRegionOperations[0]));
                int orderErase = Convert.ToInt32(JobBceProcessEnum);
                // Erase order 1, 3 or 4 queues Erase. Order 2 skips it, and so does 0 or any other
                // value.
                if ( orderErase == 4 || orderErase == 3 || orderErase == 1)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation));
                }

                // Erase order 2, 3 or 4 queues BlankCheck. Order 1 gets an erase with no blank
                // check.
                if (orderErase == 4 || orderErase == 3 || orderErase == 2)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, new int[] { 0 }));
                }

                // A null enabledRegions in this branch is tolerated: the queue then holds only the
                // pre-region and erase/blank-check steps.
                if (enabledRegions != null && enabledRegions.Contains(0))
                {
                    switch (order)
                    {
                        // Job order 0 writes and then verifies the region. Order 1 only verifies.
                        // Any other value adds nothing for the region.
                        case 0:
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Write, null, new int[] { 0 }));
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, new int[] { 0 }));
                            break;
                        case 1:
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, new int[] { 0 }));
                            break;
                        default:
                            break;
                    }
                }

                // Region 1 is handled after region 0, whatever order the indexes appear in within
                // enabledRegions.
                if (enabledRegions != null && enabledRegions.Contains(1))
                {
                    switch (order)
                    {
                        case 0:
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Write, null, new int[] { 1 }));
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, new int[] { 1 }));
                            break;
                        case 1:
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, new int[] { 1 }));
                            break;
                        default:
                            break;
                    }
                }
            }
            else if (type == ExecutionFlowType.WithinRegions)
            {
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.PreRegion, PreRegionOperations[0]));

                // All enabled regions go into a single RegionOperation entry, with the array
                // passed through unchanged.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.RegionOperation, null, enabledRegions));
                }
                else
                {
                    // Unlike the BceBeforeRegions branch, a null or empty region list here is an
                    // error.
                    throw new ViperException(ErrorCodes.MultiRegionInconsistentState, "ConstructOperationQueue has been called without a region enabled.");
                }
            }
            // The queue is returned without being run.
            return operationQueue;
        }
    }
}
