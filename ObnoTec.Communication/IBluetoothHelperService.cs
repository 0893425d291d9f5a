namespace ObnoTec.Communication
{
    using System;
    using System.ServiceModel;

    /// <summary>
    /// The helper service on BluetoothUtility's named pipe, a separate Windows program that
    /// enables and disables adapters.
    /// </summary>
    [ServiceContract]
    public interface IBluetoothHelperService
    {
        [OperationContract]
        void SetDeviceEnabled(Guid classGuid, string instanceId, bool enable);
    }
}
