namespace obdaLor.Model.LocalizeResources
{
    /// <summary>
    /// Keys of the subscription manager's texts in the resource table.
    /// </summary>
    public static class ResStr
    {
        public const string EN_SubscriptionModel_OrderValid = "EN_SubscriptionModel_OrderValid";
        public const string EN_SubscriptionModel_OrderExpired = "EN_SubscriptionModel_OrderExpired";
        public const string EN_ProgramType = "EN_ProgramType";
        public const string EN_Programm_Category = "EN_Programm_Category";
        public const string EN_ProgrammNumber = "EN_ProgrammNumber";
    }
}
