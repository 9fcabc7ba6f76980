<?xml version="1.0" encoding="utf-8"?>
<!-- Đăng ký add-in FensaVia với CorelDRAW: thanh công cụ riêng chứa nút CNC Market (ToolbarUI),
     docker 28217FDF-D697-4C06-81EA-044C0049C066 chứa CNCMarketDockerLauncherUI, và nút bật/tắt docker. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:frmwrk="Corel Framework Data" exclude-result-prefixes="frmwrk">
  <xsl:output method="xml" encoding="UTF-8" indent="yes"/>

  <frmwrk:uiconfig>
    <frmwrk:applicationInfo userConfiguration="true" />
  </frmwrk:uiconfig>

  <xsl:template match="node()|@*">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
    </xsl:copy>
  </xsl:template>

  <xsl:template match="uiConfig/items">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>

      <!-- Nút mở CNC Market trên thanh công cụ -->
      <itemData guid="02DE696C-0568-40AF-81DC-47FDE2D84BCE"
                type="wpfhost"
                hostedType="Addons\FensaVia\FensaVia.dll,FensaVia.ToolbarUI"
                enable="true"/>

      <!-- Nội dung docker CNC Market -->
      <itemData guid="80B63E84-51E9-4E79-8D44-F59A7E35498C"
                type="wpfhost"
                hostedType="Addons\FensaVia\FensaVia.dll,FensaVia.CNCMarketDockerLauncherUI"
                enable="true"/>

      <!-- Nút bật/tắt docker CNC Market -->
      <itemData guid="86CD49EB-185A-4265-8CE9-582067BDABCD"
                type="checkButton"
                check="*Docker('28217FDF-D697-4C06-81EA-044C0049C066')"
                userCaption="CNC Market"
                enable="true"/>
    </xsl:copy>
  </xsl:template>

  <xsl:template match="uiConfig/commandBars">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>

      <commandBarData guid="D4FE7894-755C-4F7D-91A5-82E14069B890"
                      type="toolbar"
                      nonLocalizableName="FensaVia"
                      userCaption="FensaVia">
        <toolbar>
          <item guidRef="02DE696C-0568-40AF-81DC-47FDE2D84BCE"/>
          <item guidRef="86CD49EB-185A-4265-8CE9-582067BDABCD"/>
        </toolbar>
      </commandBarData>
    </xsl:copy>
  </xsl:template>

  <xsl:template match="uiConfig/dockers">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>

      <dockerData guid="28217FDF-D697-4C06-81EA-044C0049C066"
                  userCaption="CNC Market"
                  wantReturn="true"
                  focusStyle="noThrow">
        <container>
          <item dock="fill" margin="0,0,0,0" guidRef="80B63E84-51E9-4E79-8D44-F59A7E35498C"/>
        </container>
      </dockerData>
    </xsl:copy>
  </xsl:template>
</xsl:stylesheet>
