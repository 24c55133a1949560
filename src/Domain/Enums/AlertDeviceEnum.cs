/*
 * Declares the domain's enumerations for alerts, device events, animals, properties, tasks,
 * transactions, history entries and forwarded fields. A member without an explicit value takes its
 * position counting from zero. Reordering or inserting members therefore shifts the numbers of the
 * members that follow, which matters wherever these values are stored or sent as numbers.
 */
namespace LorveNo.Domain.Enums
{
public enum AlertDeviceEnum
    {
        Battery,
        AnimalOutArea,
        AnimalOutProperty,
        AnomalyOnDevice,
        SDCardDiskSpace,
        SecurityCableTampered,
        DeviceReset,
        FallenDevice,
        /// <summary>
        /// All is the last member, so its value, 8, is one above the highest single alert type.
        /// </summary>
        All
    }
    public enum AlertEnum
    {
        Device,
        Gateway
    }
    public enum AnimalOriginEnum
    {
        BornInTheProperty,
        AcquiredFromAnotherProperty
    }
    /// <summary>
    /// Normal is 3, so a default value of 0 means Sold, not Normal.
    /// </summary>
    public enum AnimalStatusEnum
    {
        Sold,
        Quarantine,
        Slaughtered,
        Normal,
        Sick,
        Pregnant,
        Stolen,
        Dead
    }
    public enum BusinessTypeEnum
    {
        BuySellAnimals,
        SlaughterHouse
    }
    public enum CustomerSupplierEnum
    {
        Customer,
      Supplier,
      CustomerAndSupplier
    }
    /// <summary>
    /// This enum is backed by a byte, so values must stay between 0 and 255; its fifteen members
    /// take 0 to 14.
    /// </summary>
    public enum EventEnum : byte
    {
        DataTransmission,
        Battery15Percent,
        Battery10Percent,
        Battery5Percent,
        SDCardDiskSpace15Percent,
        SDCardDiskSpace10Percent,
        SDCardDiskSpace5Percent,
        SecurityCableTampered,
        AnimalOutArea,
        AnimalOutProperty,
        DeviceReset,
        FallenDevice,
        AnomalyOnDevice,
        GatewayOnline,
        GatewayOffilne
    }
    public enum FatherTypeEnum
    {
        Default,
        Sanity,
        Vaccination,
        Feed,
        Exposition,
        Handle
    }
    public enum GatewayStatusEnum
    {
        Offline,
        Online
    }
    /// <summary>
    /// Default is 0, so a gender that was never set reads as Default rather than Male or Female.
    /// </summary>
    public enum GenderEnum
    {
        Default,
        Male,
        Female
    }
    public enum GeometryTypeEnum
    {
        Point,
        Line,
        Polygon,
        Cycle
    }
    public enum HistoryTypeEnum
    {
        Default,
        Weight,
        Supplement,
        Drug,
        Status,
        Area,
        AnimalToLot,
        Task,
        AlertStatus
    }
    public enum InputTypeEnum
    {
        Default,
        Animal,
        Lot,
        User,
        AnimalLot,
        Device
    }
    /// <summary>
    /// The members are numbered from 1, so a default value of 0 matches no profile.
    /// </summary>
    public enum ProfileName
    {
        admin = 1,
        owner = 2,
        employee = 3
    }
    public enum PropertyTypeEnum
    {
        Livestock,
        Agricultural,
        Both
    }
    public enum SpecificEventEnum
    {
        Default,
        Weight,
        Supplement,
        Drug
    }
    public enum TaskEventStatusEnum
    {
        Created,
        Updated,
        Done,
        Deleted
    }
    public enum TransactionTypeEnum
    {
        Buy,
        Sale,
        SlaughterSale
    }
    public enum PropertyForwarderFieldsEnum
    {
        Geocode,
        PropertyId,
        AnimalId,
        Longitude,
        Latitude,
        Comments,
        DateEvent
    }
}
