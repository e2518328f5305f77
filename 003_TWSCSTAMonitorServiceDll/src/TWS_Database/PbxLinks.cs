// The PBX link (TWS_Database.CPbxLink) is named PbxLinks and CPbx in some CTI files: one type, three names.
global using PbxLinks = TWS_Database.CPbxLink;
global using CPbx = TWS_Database.CPbxLink;
