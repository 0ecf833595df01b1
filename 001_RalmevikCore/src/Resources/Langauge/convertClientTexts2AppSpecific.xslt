<?xml version="1.0" encoding="utf-8"?>
<!--
  Turns client texts into the texts of one application mode. Embedded as
  Ralmevik.Core.Resources.Langauge.convertClientTexts2AppSpecific.xslt; ClientTextXmlReader applies it to
  the built-in ClientTexts.xml (<clientTexts><language code="..."><client>...) and to the texts
  downloaded from the server (<root><client>...) alike, passing the mode in lower case as the parameter
  "applicationMode" (ralmevik, pelrilor, styleguard; the dev modes also work).

  The result is the input, with two changes:
  - on an element that has an attribute named after the mode, that attribute's value becomes its "text"
    attribute, and the mode attribute is left out; the other mode attributes are kept, so that
    LangaugeStringDictionary can still apply the one of a dev mode;
  - a <language sameAs="CODE"> gets the content of the <language code="CODE"> it names.
  XSLT 1.0, so that .NET's XslCompiledTransform runs it too.
-->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" encoding="utf-8" indent="no" />
  <xsl:strip-space elements="*" />

  <xsl:param name="applicationMode" select="''" />

  <xsl:template match="*">
    <xsl:copy>
      <xsl:apply-templates select="@*[name() != $applicationMode]" />
      <xsl:if test="@*[name() = $applicationMode]">
        <xsl:attribute name="text">
          <xsl:value-of select="@*[name() = $applicationMode]" />
        </xsl:attribute>
      </xsl:if>
      <xsl:apply-templates select="node()" />
    </xsl:copy>
  </xsl:template>

  <xsl:template match="language[@sameAs]">
    <xsl:copy>
      <xsl:apply-templates select="@*[name() != 'sameAs']" />
      <xsl:apply-templates select="../language[@code = current()/@sameAs]/node()" />
    </xsl:copy>
  </xsl:template>

  <xsl:template match="@* | text() | comment() | processing-instruction()">
    <xsl:copy />
  </xsl:template>
</xsl:stylesheet>
