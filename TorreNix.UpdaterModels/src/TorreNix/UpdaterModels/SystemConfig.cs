/*
 * Declares the enumerations shared by the updater models: a bit-flag set of configuration access
 * rights, the update action and update step codes that carry a display description (and, for
 * actions, an image path), and a pair of numbered state and command codes for a TCP-driven update.
 * There is no logic here. The description and image attributes are meant to be read by whatever
 * code renders these values. The numeric values of the enums without explicit numbers follow
 * declaration order.
 */
using System;
using System.ComponentModel;

namespace TorreNix.UpdaterModels
{
    /// <summary>
    /// Each named right is a single bit, so rights combine with bitwise OR and a test for one right
    /// masks with its bit. For example, Basic | IniChange is 0x09. None is the empty set.
    /// </summary>
    [Flags]
    public enum SystemConfigAccess
    {
        None            = 0x00,
        Basic           = 0x01,
        ModuleBypass    = 0x02,
        FileBypass      = 0x04,
        IniChange       = 0x08,
        ModuleSelect    = 0x10,
        /// <summary>
        /// AllAccess sets all eight low bits. It therefore includes every named right from 0x01
        /// through 0x10, and also 0x20, 0x40 and 0x80, which have no named member, so a mask test
        /// against any single right succeeds.
        /// </summary>
        AllAccess       = 0xff,
    }

    /// <summary>
    /// Members have no explicit values, so they number from 0 (Action_NO) to 12 (Action_FAILED) in
    /// declaration order. Inserting or reordering members changes any stored or compared number.
    /// The image paths use the "/Assembly;component/path" resource form, which points into another
    /// assembly.
    /// </summary>
    public enum UpdaterActionEnum
    {
        [DescriptionAttribute("No update available")]
        [EnumImagePath("/UpdaterViewModels;component/Images/red_no.bmp")]
        Action_NO,

        [DescriptionAttribute("Reinstall same version")]
        [EnumImagePath("/UpdaterViewModels;component/Images/green_go.bmp")]
        Action_SAMEVERSION,

        [DescriptionAttribute("Major version upgrade")]
        [EnumImagePath("/UpdaterViewModels;component/Images/green_doubleup.bmp")]
        Action_MAJORUPGRADE,

        [DescriptionAttribute("Minor version upgrade")]
        [EnumImagePath("/UpdaterViewModels;component/Images/green_up.bmp")]
        Action_MINORUPGRADE,

        [DescriptionAttribute("Major version downgrade")]
        [EnumImagePath("/UpdaterViewModels;component/Images/green_doubledown.bmp")]
        Action_MAJORDOWNGRADE,

        [DescriptionAttribute("Minor version downgrade")]
        [EnumImagePath("/UpdaterViewModels;component/Images/green_down.bmp")]
        Action_MINORDOWNGRADE,

        [DescriptionAttribute("Different product firmware")]
        [EnumImagePath("/UpdaterViewModels;component/Images/green_change.bmp")]
        Action_CHANGE,

        [DescriptionAttribute("Stopped due to system/config mismatch or update failure")]
        [EnumImagePath("/UpdaterViewModels;component/Images/red_stop.bmp")]
        Action_STOP,

        [DescriptionAttribute("Skip update")]
        [EnumImagePath("/UpdaterViewModels;component/Images/green_skip.bmp")]
        Action_SKIP,

        [DescriptionAttribute("Blocked due to unsupported firmware change")]
        [EnumImagePath("/UpdaterViewModels;component/Images/red_block.bmp")]
        Action_BLOCK,

        [DescriptionAttribute("Updating")]
        [EnumImagePath("/UpdaterViewModels;component/Images/green_continue.bmp")]
        Action_UPDATING,

        [DescriptionAttribute("Updated")]
        [EnumImagePath("/UpdaterViewModels;component/Images/green_yes.bmp")]
        Action_SUCCESS,

        [DescriptionAttribute("Update failed/canceled")]
        [EnumImagePath("/UpdaterViewModels;component/Images/red_failed.bmp")]
        Action_FAILED
    };

    /// <summary>
    /// Without explicit values these number from 0 (None) to 21 (Unknown) by declaration order. For
    /// example, Transferring is 9 and Succeeded is 16, so reordering shifts every later value.
    /// </summary>
    public enum UpdateStepEnum
    {
        [DescriptionAttribute("None")]
        None,

        [DescriptionAttribute("Starting")]
        Starting,

        [DescriptionAttribute("Preparing for update")]
        Preparing,

        [DescriptionAttribute("Backing up weld set, etc.")]
        Backingup,

        [DescriptionAttribute("Restart module update")]
        Restart,

        [DescriptionAttribute("Pre-Transferring boot code")]
        PreTransferringBootCode,

        [DescriptionAttribute("Transferring boot code")]
        TransferringBootCode,

        [DescriptionAttribute("Post-Transferring boot code")]
        PostTransferringBootCode,

        [DescriptionAttribute("Pre-Transferring firmware")]
        PreTransferring,

        [DescriptionAttribute("Transferring firmware")]
        Transferring,

        [DescriptionAttribute("Post-Transferring firmware")]
        PostTransferring,

        [DescriptionAttribute("Finishing firmware transfer")]
        DoneTransferring,

        [DescriptionAttribute("EE_Initializing")]
        EEInitializing,

        [DescriptionAttribute("EE_FactoryInitializing")]
        EEFactoryInitializing,

        [DescriptionAttribute("Validating")]
        Validating,

        [DescriptionAttribute("Finishing")]
        Finishing,

        [DescriptionAttribute("Succeeded")]
        Succeeded,

        [DescriptionAttribute("Canceled")]
        Canceled,

        [DescriptionAttribute("Error")]
        Error,

        [DescriptionAttribute("Failed")]
        Failed,

        [DescriptionAttribute("Out of time")]
        OutOfTime,

        [DescriptionAttribute("Unknown")]
        Unknown
    };

    /// <summary>
    /// Values are explicit, so they stay fixed across reordering. Idling through SwitchingToUpdate
    /// each share their number with the TCPUpdateCommand of matching name (Idle 0 through
    /// SwitchToUpdate 3). Unknown = -1 has no command counterpart.
    /// </summary>
    public enum TCPUpdateState {
        Unknown = -1,
        Idling = 0,
        ReceivingFiles = 1,
        InstallingUpdate = 2,
        SwitchingToUpdate = 3
    }

    public enum TCPUpdateCommand {
        Idle = 0,
        ReceiveFiles = 1,
        InstallUpdate = 2,
        SwitchToUpdate = 3
    }
}
