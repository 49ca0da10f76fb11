using System;

/// <summary>
/// Reply to getScheduleByDateRequest: one day's log with its sequential entries.
/// </summary>
[System.Serializable]
[System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
[System.Diagnostics.DebuggerStepThrough]
[System.ComponentModel.DesignerCategory("code")]
[System.Xml.Serialization.XmlType(AnonymousType = true)]
[System.Xml.Serialization.XmlRoot(Namespace = "", IsNullable = false)]
public class getScheduleByDateReply {
    private getScheduleByDateReplySchedule scheduleField;

    public getScheduleByDateReplySchedule schedule {
        get { return scheduleField; }
        set { scheduleField = value; }
    }
}

[System.Serializable]
[System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
[System.Diagnostics.DebuggerStepThrough]
[System.ComponentModel.DesignerCategory("code")]
[System.Xml.Serialization.XmlType(AnonymousType = true)]
public class getScheduleByDateReplySchedule {
    private DateTime dateField;
    private getScheduleByDateReplyScheduleSequentialEntries sequentialEntriesField;

    [System.Xml.Serialization.XmlElement(DataType = "date")]
    public DateTime date {
        get { return dateField; }
        set { dateField = value; }
    }

    public getScheduleByDateReplyScheduleSequentialEntries sequentialEntries {
        get { return sequentialEntriesField; }
        set { sequentialEntriesField = value; }
    }
}

[System.Serializable]
[System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
[System.Diagnostics.DebuggerStepThrough]
[System.ComponentModel.DesignerCategory("code")]
[System.Xml.Serialization.XmlType(AnonymousType = true)]
public class getScheduleByDateReplyScheduleSequentialEntries {
    private object[] itemsField;

    [System.Xml.Serialization.XmlElement("executeWorkflow", typeof(getScheduleByDateReplyScheduleSequentialEntriesExecuteWorkflow))]
    [System.Xml.Serialization.XmlElement("memoEntry", typeof(getScheduleByDateReplyScheduleSequentialEntriesMemoEntry))]
    [System.Xml.Serialization.XmlElement("mergePointEntry", typeof(getScheduleByDateReplyScheduleSequentialEntriesMergePointEntry))]
    [System.Xml.Serialization.XmlElement("playableEntry", typeof(getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry))]
    public object[] Items {
        get { return itemsField; }
        set { itemsField = value; }
    }
}

/// <summary>
/// A memo in the log is a command to RENRONOR: its note1 holds the command text.
/// </summary>
[System.Serializable]
[System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
[System.Diagnostics.DebuggerStepThrough]
[System.ComponentModel.DesignerCategory("code")]
[System.Xml.Serialization.XmlType(AnonymousType = true)]
public class getScheduleByDateReplyScheduleSequentialEntriesMemoEntry : IgetScheduleByDateReplyScheduleSequentialEntriesGenericEntry {
    private uint idField;
    private uint playlistIdField;
    private getScheduleByDateReplyScheduleSequentialEntriesPlayableEntryTime timeField;
    private string statusField;
    private string deletedField;
    private uint prevEntryIdField;
    private uint nextEntryIdField;
    private uint scheduledLengthField;
    private string note1Field;
    private string note2Field;

    public bool isCommand {
        get { return true; }
    }

    public string getCommand {
        get { return note1; }
    }

    public bool isPlayable {
        get { return false; }
    }

    public uint id {
        get { return idField; }
        set { idField = value; }
    }

    public uint playlistId {
        get { return playlistIdField; }
        set { playlistIdField = value; }
    }

    public getScheduleByDateReplyScheduleSequentialEntriesPlayableEntryTime time {
        get { return timeField; }
        set { timeField = value; }
    }

    public string status {
        get { return statusField; }
        set { statusField = value; }
    }

    public string deleted {
        get { return deletedField; }
        set { deletedField = value; }
    }

    public uint prevEntryId {
        get { return prevEntryIdField; }
        set { prevEntryIdField = value; }
    }

    public uint nextEntryId {
        get { return nextEntryIdField; }
        set { nextEntryIdField = value; }
    }

    public uint scheduledLength {
        get { return scheduledLengthField; }
        set { scheduledLengthField = value; }
    }

    public string note1 {
        get { return note1Field; }
        set { note1Field = value; }
    }

    public string note2 {
        get { return note2Field; }
        set { note2Field = value; }
    }
}

[System.Serializable]
[System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
[System.Diagnostics.DebuggerStepThrough]
[System.ComponentModel.DesignerCategory("code")]
[System.Xml.Serialization.XmlType(AnonymousType = true)]
public class getScheduleByDateReplyScheduleSequentialEntriesExecuteWorkflow : IgetScheduleByDateReplyScheduleSequentialEntriesGenericEntry {
    private uint idField;
    private uint playlistIdField;
    private getScheduleByDateReplyScheduleSequentialEntriesPlayableEntryTime timeField;
    private string statusField;
    private uint prevEntryIdField;
    private uint nextEntryIdField;

    public bool isCommand {
        get { return false; }
    }

    public string getCommand {
        get { return null; }
    }

    public bool isPlayable {
        get { return false; }
    }

    public uint id {
        get { return idField; }
        set { idField = value; }
    }

    public uint playlistId {
        get { return playlistIdField; }
        set { playlistIdField = value; }
    }

    public getScheduleByDateReplyScheduleSequentialEntriesPlayableEntryTime time {
        get { return timeField; }
        set { timeField = value; }
    }

    public string status {
        get { return statusField; }
        set { statusField = value; }
    }

    public uint prevEntryId {
        get { return prevEntryIdField; }
        set { prevEntryIdField = value; }
    }

    public uint nextEntryId {
        get { return nextEntryIdField; }
        set { nextEntryIdField = value; }
    }
}

/// <summary>
/// Reply to getAllRadioStationsRequest: every station with its categories.
/// </summary>
[System.Serializable]
[System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
[System.Diagnostics.DebuggerStepThrough]
[System.ComponentModel.DesignerCategory("code")]
[System.Xml.Serialization.XmlType(AnonymousType = true)]
[System.Xml.Serialization.XmlRoot(Namespace = "", IsNullable = false)]
public class getAllRadioStationsReply {
    private getAllRadioStationsReplyRadioStationsRadioStation[] radioStationsField;

    [System.Xml.Serialization.XmlArrayItem("radioStation", IsNullable = false)]
    public getAllRadioStationsReplyRadioStationsRadioStation[] radioStations {
        get { return radioStationsField; }
        set { radioStationsField = value; }
    }
}

[System.Serializable]
[System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
[System.Diagnostics.DebuggerStepThrough]
[System.ComponentModel.DesignerCategory("code")]
[System.Xml.Serialization.XmlType(AnonymousType = true)]
public class getAllRadioStationsReplyRadioStationsRadioStation {
    private string stationNameField;
    private getAllRadioStationsReplyRadioStationsRadioStationCategoriesCategory[] categoriesField;

    public string stationName {
        get { return stationNameField; }
        set { stationNameField = value; }
    }

    [System.Xml.Serialization.XmlArrayItem("category", IsNullable = false)]
    public getAllRadioStationsReplyRadioStationsRadioStationCategoriesCategory[] categories {
        get { return categoriesField; }
        set { categoriesField = value; }
    }
}

[System.Serializable]
[System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
[System.Diagnostics.DebuggerStepThrough]
[System.ComponentModel.DesignerCategory("code")]
[System.Xml.Serialization.XmlType(AnonymousType = true)]
public class getAllRadioStationsReplyRadioStationsRadioStationCategoriesCategory {
    private string nameField;
    private string mediaTypeField;

    public string name {
        get { return nameField; }
        set { nameField = value; }
    }

    public string mediaType {
        get { return mediaTypeField; }
        set { mediaTypeField = value; }
    }
}

/// <summary>
/// Reply to getMediaAssetRequest: status is "Success" when the cart exists.
/// </summary>
[System.Serializable]
[System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
[System.Diagnostics.DebuggerStepThrough]
[System.ComponentModel.DesignerCategory("code")]
[System.Xml.Serialization.XmlType(AnonymousType = true)]
[System.Xml.Serialization.XmlRoot(Namespace = "", IsNullable = false)]
public class getMediaAssetReply {
    private string statusField;

    public string status {
        get { return statusField; }
        set { statusField = value; }
    }
}
