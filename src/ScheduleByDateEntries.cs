using System;

[System.Serializable]
[System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
[System.Diagnostics.DebuggerStepThrough]
[System.ComponentModel.DesignerCategory("code")]
[System.Xml.Serialization.XmlType(AnonymousType = true)]
public class getScheduleByDateReplyScheduleSequentialEntriesMemoEntryEntryAction {
    private string actionTypeField;
    private string parametersField;

    public string actionType {
        get { return actionTypeField; }
        set { actionTypeField = value; }
    }

    public string parameters {
        get { return parametersField; }
        set { parametersField = value; }
    }
}

[System.Serializable]
[System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
[System.Diagnostics.DebuggerStepThrough]
[System.ComponentModel.DesignerCategory("code")]
[System.Xml.Serialization.XmlType(AnonymousType = true)]
public class getScheduleByDateReplyScheduleSequentialEntriesMergePointEntry : IgetScheduleByDateReplyScheduleSequentialEntriesGenericEntry {
    private uint idField;
    private uint playlistIdField;
    private getScheduleByDateReplyScheduleSequentialEntriesPlayableEntryTime timeField;
    private object prefixField;
    private string statusField;
    private string originTypeField;
    private string deletedField;
    private object partnerIdField;
    private getScheduleByDateReplyScheduleSequentialEntriesMergePointEntryEntryAction entryActionField;
    private uint prevEntryIdField;
    private uint nextEntryIdField;
    private string synchTypeField;
    private string spareField;
    private uint scheduledLengthField;
    private string note1Field;
    private string note2Field;
    private object note3Field;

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

    public object note3 {
        get { return note3Field; }
        set { note3Field = value; }
    }
}

[System.Serializable]
[System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
[System.Diagnostics.DebuggerStepThrough]
[System.ComponentModel.DesignerCategory("code")]
[System.Xml.Serialization.XmlType(AnonymousType = true)]
public class getScheduleByDateReplyScheduleSequentialEntriesMergePointEntryTime {
    private uint valueField;
    private uint hoursField;
    private uint minutesField;
    private uint secondsField;
    private uint millisField;

    public uint value {
        get { return valueField; }
        set { valueField = value; }
    }

    public uint hours {
        get { return hoursField; }
        set { hoursField = value; }
    }

    public uint minutes {
        get { return minutesField; }
        set { minutesField = value; }
    }

    public uint seconds {
        get { return secondsField; }
        set { secondsField = value; }
    }

    public uint millis {
        get { return millisField; }
        set { millisField = value; }
    }
}

[System.Serializable]
[System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
[System.Diagnostics.DebuggerStepThrough]
[System.ComponentModel.DesignerCategory("code")]
[System.Xml.Serialization.XmlType(AnonymousType = true)]
public class getScheduleByDateReplyScheduleSequentialEntriesMergePointEntryEntryAction {
    private string actionTypeField;
    private string parametersField;

    public string actionType {
        get { return actionTypeField; }
        set { actionTypeField = value; }
    }

    public string parameters {
        get { return parametersField; }
        set { parametersField = value; }
    }
}

[System.Serializable]
[System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
[System.Diagnostics.DebuggerStepThrough]
[System.ComponentModel.DesignerCategory("code")]
[System.Xml.Serialization.XmlType(AnonymousType = true)]
public class getScheduleByDateReplyScheduleSequentialEntriesPlayableEntry : IgetScheduleByDateReplyScheduleSequentialEntriesGenericEntry {
    private uint idField;
    private uint playlistIdField;
    private getScheduleByDateReplyScheduleSequentialEntriesPlayableEntryTime timeField;
    private string prefixField;
    private string statusField;
    private string originTypeField;
    private string deletedField;
    private object partnerIdField;
    private getScheduleByDateReplyScheduleSequentialEntriesPlayableEntryEntryAction entryActionField;
    private uint prevEntryIdField;
    private bool prevEntryIdFieldSpecified;
    private uint nextEntryIdField;
    private bool nextEntryIdFieldSpecified;
    private string synchTypeField;
    private string spareField;
    private uint scheduledLengthField;
    private uint playableLengthField;
    private string typeField;
    private string linkTypeField;
    private string categoryField;
    private string cartField;
    private string titleField;
    private string artistField;
    private ushort introField;
    private bool invisibleField;
    private uint linerNumberField;
    private string fadeTypeField;
    private string yearField;
    private bool isAvailableField;
    private string noteField;
    private object segueInfoField;

    public bool isPlayable {
        get { return GARVEVEX.Station.isCategoryPlayable(category); }
    }

    public bool isCommand {
        get { return false; }
    }

    public string getCommand {
        get { return null; }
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

    [System.Xml.Serialization.XmlIgnore]
    public bool prevEntryIdSpecified {
        get { return prevEntryIdFieldSpecified; }
        set { prevEntryIdFieldSpecified = value; }
    }

    public uint nextEntryId {
        get { return nextEntryIdField; }
        set { nextEntryIdField = value; }
    }

    [System.Xml.Serialization.XmlIgnore]
    public bool nextEntryIdSpecified {
        get { return nextEntryIdFieldSpecified; }
        set { nextEntryIdFieldSpecified = value; }
    }

    public uint scheduledLength {
        get { return scheduledLengthField; }
        set { scheduledLengthField = value; }
    }

    public uint playableLength {
        get { return playableLengthField; }
        set { playableLengthField = value; }
    }

    public string category {
        get { return categoryField; }
        set { categoryField = value; }
    }

    public string cart {
        get { return cartField; }
        set { cartField = value; }
    }

    public string title {
        get { return titleField; }
        set { titleField = value; }
    }

    public string artist {
        get { return artistField; }
        set { artistField = value; }
    }

    public string note {
        get { return noteField; }
        set { noteField = value; }
    }
}

[System.Serializable]
[System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
[System.Diagnostics.DebuggerStepThrough]
[System.ComponentModel.DesignerCategory("code")]
[System.Xml.Serialization.XmlType(AnonymousType = true)]
public class getScheduleByDateReplyScheduleSequentialEntriesPlayableEntryTime {
    private uint valueField;
    private uint hoursField;
    private uint minutesField;
    private uint secondsField;
    private uint millisField;

    public uint value {
        get { return valueField; }
        set { valueField = value; }
    }

    public uint hours {
        get { return hoursField; }
        set { hoursField = value; }
    }

    public uint minutes {
        get { return minutesField; }
        set { minutesField = value; }
    }

    public uint seconds {
        get { return secondsField; }
        set { secondsField = value; }
    }

    public uint millis {
        get { return millisField; }
        set { millisField = value; }
    }
}

[System.Serializable]
[System.CodeDom.Compiler.GeneratedCode("xsd", "2.0.50727.3038")]
[System.Diagnostics.DebuggerStepThrough]
[System.ComponentModel.DesignerCategory("code")]
[System.Xml.Serialization.XmlType(AnonymousType = true)]
public class getScheduleByDateReplyScheduleSequentialEntriesPlayableEntryEntryAction {
    private string actionTypeField;
    private string parametersField;

    public string actionType {
        get { return actionTypeField; }
        set { actionTypeField = value; }
    }

    public string parameters {
        get { return parametersField; }
        set { parametersField = value; }
    }
}
