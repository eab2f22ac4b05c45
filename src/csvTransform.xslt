<?xml version="1.0" encoding="utf-8"?>
<!-- Turns the cleaned tables into text: one line a row, its cells split by ';'. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text" encoding="utf-8"/>

  <xsl:template match="/">
    <xsl:for-each select="//tr">
      <xsl:for-each select="th|td">
        <xsl:if test="position() &gt; 1">;</xsl:if>
        <xsl:value-of select="normalize-space(.)"/>
      </xsl:for-each>
      <xsl:text>&#10;</xsl:text>
    </xsl:for-each>
  </xsl:template>
</xsl:stylesheet>
